// Stand-in for the host framework's command interfaces: replacement written for this project.
using System.Collections.Generic;

namespace CommandInterfaces
{
    /// <summary>
    /// What the host hands a plug-in at start: the shared objects by name ("Framework" is the framework).
    /// </summary>
    public interface IAppContext
    {
        IDictionary<string, object> AppObjectList { get; }
    }
}
