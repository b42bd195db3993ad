using System;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// An experiment has ended on the instrument.
    /// </summary>
    public class EndExperimentDto : DataTransferObject
    {
        public Guid ExperimentId { get; set; }
    }
}
