// Stand-in for the host framework's command interfaces: replacement written for this project.

namespace CommandInterfaces
{
    /// <summary>
    /// A plug-in the host starts with Initialize and stops with Cleanup.
    /// </summary>
    public interface IElement<T>
    {
        T Framework { get; set; }

        void Initialize(IAppContext appContext);

        void Cleanup();
    }
}
