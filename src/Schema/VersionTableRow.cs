using SQLite.Net;

namespace DataStorage.Schema
{
    /// <summary>
    /// The single row of the Version table: the schema version of the database.
    /// </summary>
    [Table("Version")]
    public class VersionTableRow
    {
        [NotNull]
        public int Version { get; set; }
    }
}
