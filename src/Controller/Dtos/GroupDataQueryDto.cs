using System.Collections.Generic;
using DataStorage.Schema;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Runs SQLString on the group data table.
    /// </summary>
    public class GroupDataQueryDto : DataTransferObject
    {
        public string SQLString { get; set; }

        public List<GroupDataTableRow> returnedRows { get; set; }
    }
}
