// Stand-in for the host framework's message bus (DTOProcessor): replacement written for this project.

namespace DTOProcessor
{
    /// <summary>
    /// Marks a message that can travel on the bus.
    /// </summary>
    public interface IDataTransferObject
    {
    }
}
