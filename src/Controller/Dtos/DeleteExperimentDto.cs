using System;
using System.Collections.Generic;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Deletes one experiment, or with an empty ExperimentId every experiment in the range and filters.
    /// </summary>
    public class DeleteExperimentDto : DataTransferObject
    {
        public Guid ExperimentId { get; set; }

        public long StartDate { get; set; }

        public long EndDate { get; set; }

        public List<string> AppFilterList { get; set; }

        public List<string> TagFilterList { get; set; }

        public List<Guid> ExcludedExperiments { get; set; }
    }
}
