using System.Collections.Generic;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Saves experiment setup settings, per device when Settings hold "serialnumber".
    /// </summary>
    public class ExperimentSetupDto : DataTransferObject
    {
        public Dictionary<string, object> Settings { get; set; }
    }
}
