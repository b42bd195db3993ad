/*
 * Request and answer in one object: the date range, filters and exclusions go in, and
 * ReturnedExperiments holds ExperimentDetails entries.
 */
using System;
using System.Collections.Generic;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Lists the experiments in StartDate..EndDate (ticks) that match the filters.
    /// </summary>
    public class QueryExperimentIdsInRangeDto : DataTransferObject
    {
        public QueryExperimentIdsInRangeDto()
        {
            // Starts empty so exclusions can be added directly; the two filter lists and
            // ReturnedExperiments start null.
            ExcludedExperimentIds = new List<Guid>();
        }

        public long StartDate { get; set; }

        public long EndDate { get; set; }

        public List<string> AppFilterList { get; set; }

        public List<string> TagFilterList { get; set; }

        public List<Guid> ExcludedExperimentIds { get; set; }

        public List<ExperimentDetails> ReturnedExperiments { get; set; }
    }
}
