// Stand-in for the host framework's message bus (DTOProcessor): replacement written for this project.
using System;

namespace DTOProcessor
{
    /// <summary>
    /// The message bus: publishes DTOs to the listeners bound to their runtime type.
    /// </summary>
    public interface IDtoProcessor
    {
        /// <summary>
        /// Raised for every published DTO before it is delivered, so the host can see the traffic.
        /// </summary>
        event Action<IDataTransferObject> Published;

        void Publish(IDataTransferObject dto);

        void Subscribe(IListener listener);

        void Unsubscribe(IListener listener);
    }
}
