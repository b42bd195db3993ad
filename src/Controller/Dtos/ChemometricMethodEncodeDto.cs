using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Asks for a chemometric method's .qnt file as base64.
    /// </summary>
    public class ChemometricMethodEncodeDto : DataTransferObject
    {
        public string MethodID { get; set; }
    }
}
