using System;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// One experiment in a list of experiments.
    /// </summary>
    public class ExperimentDetails
    {
        public Guid ExperimentId { get; set; }

        public string ExperimentName { get; set; }

        public string ApplicationType { get; set; }

        public string ApplicationMajorType { get; set; }
    }
}
