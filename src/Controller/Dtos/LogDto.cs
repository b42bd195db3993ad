using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// A trace line for the host's log.
    /// </summary>
    public class LogDto : DataTransferObject
    {
        public string Message { get; set; }
    }
}
