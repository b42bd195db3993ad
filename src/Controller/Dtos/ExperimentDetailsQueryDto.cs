using System;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Asks which software and firmware versions recorded an experiment.
    /// </summary>
    public class ExperimentDetailsQueryDto : DataTransferObject
    {
        public Guid ExperimentId { get; set; }

        public string SoftwareVersion { get; set; }

        public string FirmwareVersion { get; set; }
    }
}
