using System;
using SQLite.Net;

namespace DataStorage.Schema
{
    /// <summary>
    /// The tags of one measurement, as one '|'-separated string.
    /// </summary>
    [Table("Tags")]
    public class TagsTableRow
    {
        [PrimaryKey, Column("_id")]
        public Guid Id { get; set; }

        public string Label { get; set; }

        public Guid MeasurementId { get; set; }

        public string Tags { get; set; }
    }
}
