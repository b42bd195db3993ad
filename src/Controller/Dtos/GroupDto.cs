/*
 * Carries one write request for group storage: dyes, proteins, or a group named by GroupType and
 * GroupIdGuid together with its group data.
 */
using System;
using System.Collections.Generic;
using DataStorage.SharedObjects;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Writes dyes, proteins or one group (GroupType) with its group data.
    /// </summary>
    public class GroupDto : DataTransferObject
    {
        public GroupDto()
        {
            // Starts empty so callers can add group data entries without a null check; the dye and
            // protein lists start null.
            GroupData = new Dictionary<string, object>();
        }

        public Guid ExperimentId { get; set; }

        public Guid MeasurementId { get; set; }

        public List<DyeInfo> DyeList { get; set; }

        public List<ProteinType> ProteinList { get; set; }

        public string GroupType { get; set; }

        public Guid GroupIdGuid { get; set; }

        public bool IsDownloadToInstrument { get; set; }

        public Dictionary<string, object> GroupData { get; set; }

        public string ItemSpecificData { get; set; }
    }
}
