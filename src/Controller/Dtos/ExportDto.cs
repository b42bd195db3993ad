using System.Collections.Generic;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Exports data in each of ExportTypes; every exporter adds its results under its own name.
    /// </summary>
    public class ExportDto : DataTransferObject
    {
        public ExportDto()
        {
            RequestParamaters = new Dictionary<string, object>();
            ResultForEachExportType = new Dictionary<string, List<string>>();
            ExportTypes = new List<string>();
        }

        public string Name { get; set; }

        public List<string> ExportTypes { get; set; }

        public Dictionary<string, object> RequestParamaters { get; set; }

        public Dictionary<string, List<string>> ResultForEachExportType { get; set; }
    }
}
