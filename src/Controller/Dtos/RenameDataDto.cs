using System;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Renames a measurement or a group's data (ItemId is either id).
    /// </summary>
    public class RenameDataDto : DataTransferObject
    {
        public Guid ItemId { get; set; }

        public string NewName { get; set; }
    }
}
