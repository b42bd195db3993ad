using System;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Tells that stored data changed (ActionName says how).
    /// </summary>
    public class NewDataDto : DataTransferObject
    {
        public string ActionName { get; set; }

        public Guid ExperimentId { get; set; }

        public Guid MeasurementId { get; set; }

        public string ExperimentName { get; set; }

        public string MeasurementName { get; set; }
    }
}
