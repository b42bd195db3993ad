using System.Collections.Generic;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Loads experiment setup settings, per device when Settings hold "serialnumber".
    /// </summary>
    public class ExperimentSetupQueryDto : DataTransferObject
    {
        public Dictionary<string, object> Settings { get; set; }
    }
}
