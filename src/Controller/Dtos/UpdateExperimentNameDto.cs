/*
 * Carries an experiment id together with the name to give that experiment.
 */
using System;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Renames an experiment.
    /// </summary>
    public class UpdateExperimentNameDto : DataTransferObject
    {
        public Guid ExperimentId { get; set; }

        public string NewExperimentName { get; set; }
    }
}
