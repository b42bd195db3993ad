// Stand-in for the host framework's message bus (DTOProcessor): replacement written for this project.
using System;

namespace DTOProcessor
{
    /// <summary>
    /// A handler as the bus sees it: the DTO type it takes and a way to hand it one.
    /// </summary>
    public interface IListener
    {
        Type DtoType { get; }

        void Deliver(IDataTransferObject dto);
    }

    /// <summary>
    /// Binds a handler method to the DTO type T.
    /// </summary>
    public class Listener<T> : IListener where T : IDataTransferObject
    {
        private Action<T> _handler;

        public Type DtoType
        {
            get { return typeof(T); }
        }

        public Listener<T> Bind(Action<T> handler)
        {
            _handler = handler;
            return this;
        }

        public void Deliver(IDataTransferObject dto)
        {
            _handler((T)dto);
        }
    }
}
