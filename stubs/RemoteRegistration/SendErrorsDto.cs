// Stand-in for the host framework's remote registration (RemoteRegistration.Controller.Dtos): replacement written for this project.
using DTOProcessor;

namespace RemoteRegistration.Controller.Dtos
{
    /// <summary>
    /// Tells that forwarding to a remote listener failed.
    /// </summary>
    public class SendErrorsDto : DataTransferObject
    {
        public RemoteListener EndpointHavingTrouble { get; set; }
    }
}
