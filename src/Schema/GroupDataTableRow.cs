using System;
using SQLite.Net;

namespace DataStorage.Schema
{
    /// <summary>
    /// The data of a group, as JSON text.
    /// </summary>
    [Table("GroupData")]
    public class GroupDataTableRow
    {
        [PrimaryKey, Column("_id")]
        public Guid Id { get; set; }

        public string BlobData { get; set; }
    }
}
