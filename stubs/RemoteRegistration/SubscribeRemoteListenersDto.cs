// Stand-in for the host framework's remote registration (RemoteRegistration.Controller.Dtos): replacement written for this project.
using System.Collections.Generic;
using DTOProcessor;

namespace RemoteRegistration.Controller.Dtos
{
    /// <summary>
    /// Asks for DTOs to be forwarded to the listed remote listeners.
    /// </summary>
    public class SubscribeRemoteListenersDto : DataTransferObject
    {
        public List<RemoteListener> EndpointsToAdd { get; set; }
    }
}
