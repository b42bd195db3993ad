using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// A line for the application log.
    /// </summary>
    public class ApplicationLogDto : DataTransferObject
    {
        public string Message { get; set; }
    }
}
