using System.Collections.Generic;
using DataStorage.Schema;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Runs SQLString on the version table.
    /// </summary>
    public class VersionQueryDto : DataTransferObject
    {
        public string SQLString { get; set; }

        public List<VersionTableRow> returnedRows { get; set; }
    }
}
