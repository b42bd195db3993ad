using System;
using SQLite.Net;

namespace DataStorage.Schema
{
    /// <summary>
    /// Links a measurement (or nothing, for dyes and proteins) to a group and its GroupData row.
    /// GroupKey tells the kind of group (DYE/name, PROTEIN/name, STANDARD, KINETICS...).
    /// </summary>
    [Table("Groups")]
    public class GroupsTableRow
    {
        [PrimaryKey, Column("_id")]
        public Guid Id { get; set; }

        public Guid GroupDataId { get; set; }

        public Guid GroupId { get; set; }

        public string GroupKey { get; set; }

        public string ItemSpecificData { get; set; }

        public Guid MeasurementId { get; set; }
    }
}
