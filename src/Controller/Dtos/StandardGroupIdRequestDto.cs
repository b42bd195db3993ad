using System;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Asks for a new standard group id.
    /// </summary>
    public class StandardGroupIdRequestDto : DataTransferObject
    {
        public Guid StandardGroupId { get; set; }
    }
}
