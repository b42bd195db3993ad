using System;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Deletes one experiment's local copy without an answer.
    /// </summary>
    public class InternalDeleteExperimentDto : DataTransferObject
    {
        public Guid ExperimentId { get; set; }
    }
}
