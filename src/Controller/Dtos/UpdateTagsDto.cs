using System;
using System.Collections.Generic;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Replaces the tags of an experiment's measurements.
    /// </summary>
    public class UpdateTagsDto : DataTransferObject
    {
        public Guid ExperimentId { get; set; }

        public List<string> Tags { get; set; }
    }
}
