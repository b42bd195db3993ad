// Stand-in for the host framework's remote registration (RemoteRegistration.Controller.Dtos): replacement written for this project.
using System.Collections.Generic;
using DTOProcessor;

namespace RemoteRegistration.Controller.Dtos
{
    /// <summary>
    /// Asks for forwarding to the listed remote listeners to stop.
    /// </summary>
    public class UnsubscribeRemoteListenersDto : DataTransferObject
    {
        public UnsubscribeRemoteListenersDto()
        {
            EndpointsToRemove = new List<RemoteListener>();
        }

        public List<RemoteListener> EndpointsToRemove { get; set; }
    }
}
