using System;
using System.Collections.Generic;
using SQLite.Net;

namespace DataStorage.Schema
{
    /// <summary>
    /// Saved experiment settings. AppType holds the instrument's serial number, or null for the
    /// general settings; BlobData is stored through the blob serializer.
    /// </summary>
    [Table("ExperimentSetup")]
    public class ExperimentSetupTableRow
    {
        [PrimaryKey, Column("_id")]
        public Guid Id { get; set; }

        public string AppType { get; set; }

        public Dictionary<string, object> BlobData { get; set; }
    }
}
