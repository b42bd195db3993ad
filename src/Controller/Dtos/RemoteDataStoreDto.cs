using System;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Who holds the data store: a PC asking for control, a grant, a release or a link-drop notice.
    /// </summary>
    public class RemoteDataStoreDto : DataTransferObject
    {
        public Guid RemoteDataStoreId { get; set; }

        public string LocationOfRemoteDataStore { get; set; }

        public string LocationTakingControlOf { get; set; }

        public string RemoteDataStoreUserDefinedName { get; set; }
    }
}
