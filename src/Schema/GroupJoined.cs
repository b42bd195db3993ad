using System;

namespace DataStorage.Schema
{
    /// <summary>
    /// A Groups row joined to its GroupData row: the data and its id.
    /// </summary>
    public class GroupJoined
    {
        public string BlobData { get; set; }

        public Guid GroupDataId { get; set; }
    }
}
