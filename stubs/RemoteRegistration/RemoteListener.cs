// Stand-in for the host framework's remote registration (RemoteRegistration.Controller.Dtos): replacement written for this project.
using System;
using DTOProcessor;

namespace RemoteRegistration.Controller.Dtos
{
    /// <summary>
    /// Asks a bus to forward DTOs of one type and verb to a route at another location.
    /// </summary>
    public class RemoteListener
    {
        public Type DtoType { get; set; }

        public Verb Verb { get; set; }

        public string RemoteEndpointRoute { get; set; }

        public string LocationToSend { get; set; }
    }
}
