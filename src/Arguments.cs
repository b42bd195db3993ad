/*
 * Declares a record of two location strings plus a name, and delegate types for initialization,
 * status-message and cleanup callbacks.
 */
using Framework;
using System.Management;

namespace ZENVANIX.DataStorage
{
    public struct ConnectionInfo
    {
        public string LocationTakingControlOf;
        public string LocationListeningOn;
        public string Name;
    }

    public delegate void InitializeHandler(FrameworkImp framework);

    public delegate void ReportStatus(string statusMessage);


    public delegate void CleanupHandler();
}
