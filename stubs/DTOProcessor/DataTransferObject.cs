// Stand-in for the host framework's message bus (DTOProcessor): replacement written for this project.
using System;
using System.Collections.Generic;

namespace DTOProcessor
{
    /// <summary>
    /// Envelope members every DTO carries.
    /// </summary>
    public abstract class DataTransferObject : IDataTransferObject
    {
        protected DataTransferObject()
        {
            UniqueId = Guid.NewGuid();
            RemoteRegistrationsThatHaveRedirectedThis = new List<string>();
        }

        public Mode Mode { get; set; }

        public Verb Verb { get; set; }

        public TemporalProcessing TemporalProcessing { get; set; }

        public Guid UniqueId { get; set; }

        public string Creator { get; set; }

        public List<string> RemoteRegistrationsThatHaveRedirectedThis { get; set; }

        public bool EnableTraceEntriesIntoLog { get; set; }
    }
}
