using System;
using System.Collections.Generic;
using DTOProcessor;
using RemoteRegistration.Controller.Dtos;

namespace DataStorage.Controller.Dtos
{
    public static class RemoteUtilities
    {
        /// <summary>
        /// The DTO types the data-storage controller serves, in the order it subscribes them.
        /// </summary>
        private static readonly Type[] DataStorageDtoTypes =
        {
            typeof(MeasurementDto),
            typeof(MeasurementQueryDto),
            typeof(TagQueryDto),
            typeof(GroupQueryDto),
            typeof(ExperimentSetupDto),
            typeof(ExperimentSetupQueryDto),
            typeof(UpdateTagsDto),
            typeof(UpdateExperimentNameDto),
            typeof(GroupDto),
            typeof(StandardGroupIdRequestDto),
            typeof(ReplicateGroupIdRequestDto),
            typeof(DeleteExperimentDto),
            typeof(InternalDeleteExperimentDto),
            typeof(GroupDataQueryDto),
            typeof(VersionQueryDto),
            typeof(RenameDataDto),
            typeof(RunSqlScriptDto),
            typeof(ExportDto),
            typeof(CustomMethodQueryDto),
            typeof(ChemometricMethodQueryDto),
            typeof(ChemometricMethodDownloadDto),
            typeof(ChemometricMethodEncodeDto),
            typeof(KineticsMethodQueryDto),
            typeof(ExperimentDetailsQueryDto),
            typeof(QueryExperimentIdsInRangeDto)
        };

        /// <summary>
        /// One listener per data-storage DTO type, each sent to location at
        /// routePrefix + "/DataStorageController/" + the type name without "Dto". The same arguments
        /// always give the same list, so an unsubscribe can rebuild what was subscribed.
        /// </summary>
        public static List<RemoteListener> GenerateDataStorageRemoteListenerList(string location, string routePrefix)
        {
            var listeners = new List<RemoteListener>();
            foreach (var dtoType in DataStorageDtoTypes)
            {
                listeners.Add(new RemoteListener
                {
                    DtoType = dtoType,
                    Verb = Verb.CREATE,
                    RemoteEndpointRoute = routePrefix + "/DataStorageController/" + dtoType.Name.Substring(0, dtoType.Name.Length - "Dto".Length),
                    LocationToSend = location
                });
            }
            return listeners;
        }
    }
}
