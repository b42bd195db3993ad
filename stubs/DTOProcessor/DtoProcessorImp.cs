// Stand-in for the host framework's message bus (DTOProcessor): replacement written for this project.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DTOProcessor
{
    /// <summary>
    /// In-process bus. Publish is synchronous: each listener bound to the DTO's runtime type runs on the
    /// publishing thread, in subscription order; an exception from a handler reaches the publisher.
    /// </summary>
    public class DtoProcessorImp : IDtoProcessor
    {
        private readonly List<IListener> _listeners = new List<IListener>();

        public event Action<IDataTransferObject> Published;

        public void Publish(IDataTransferObject dto)
        {
            Published?.Invoke(dto);

            IListener[] listeners;
            lock (_listeners)
            {
                listeners = _listeners.Where(l => l.DtoType == dto.GetType()).ToArray();
            }
            foreach (var listener in listeners)
            {
                listener.Deliver(dto);
            }
        }

        public void Subscribe(IListener listener)
        {
            lock (_listeners)
            {
                _listeners.Add(listener);
            }
        }

        public void Unsubscribe(IListener listener)
        {
            lock (_listeners)
            {
                _listeners.Remove(listener);
            }
        }
    }
}
