using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// A chemometric method's .qnt file as base64, or the error met while reading it.
    /// </summary>
    public class ChemometricMethodDownloadDto : DataTransferObject
    {
        public string MethodID { get; set; }

        public string Base64EncodedQuantFile { get; set; }

        public string Error { get; set; }
    }
}
