// Stand-in for the host framework's message bus (DTOProcessor): replacement written for this project.
using System;

namespace DTOProcessor
{
    /// <summary>
    /// Process-wide bus settings: the name of the application the bus runs in.
    /// </summary>
    public sealed class DtoProcessorSingleton
    {
        private static readonly Lazy<DtoProcessorSingleton> Lazy = new Lazy<DtoProcessorSingleton>(() => new DtoProcessorSingleton());

        public static DtoProcessorSingleton Instance
        {
            get { return Lazy.Value; }
        }

        public string ApplicationName { get; set; }

        private DtoProcessorSingleton()
        {
        }
    }
}
