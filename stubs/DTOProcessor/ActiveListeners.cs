// Stand-in for the host framework's message bus (DTOProcessor): replacement written for this project.
using System.Collections.Generic;

namespace DTOProcessor
{
    /// <summary>
    /// The listeners one owner subscribed on a bus, so that Cleanup can remove them all again.
    /// </summary>
    public class ActiveListeners
    {
        private readonly List<IListener> _listeners = new List<IListener>();

        public IDtoProcessor DtoProcessor { get; set; }

        public void Subscribe(IListener listener)
        {
            DtoProcessor.Subscribe(listener);
            _listeners.Add(listener);
        }

        public void Cleanup()
        {
            foreach (var listener in _listeners)
            {
                DtoProcessor.Unsubscribe(listener);
            }
            _listeners.Clear();
        }
    }
}
