using System;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Asks for a new replicate group id.
    /// </summary>
    public class ReplicateGroupIdRequestDto : DataTransferObject
    {
        public Guid ReplicateGroupId { get; set; }
    }
}
