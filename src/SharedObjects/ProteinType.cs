using System;

namespace DataStorage.SharedObjects
{
    /// <summary>
    /// A protein type as stored in the group data, and the change asked for it.
    /// </summary>
    public class ProteinType
    {
        public Guid proteinTypeId { get; set; }

        public string proteinName { get; set; }

        public ProteinOperationEnum proteinOperation { get; set; }
    }

    public enum ProteinOperationEnum
    {
        None,
        Add,
        Update,
        Delete
    }
}
