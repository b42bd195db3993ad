using System;
using System.Collections.Generic;
using SQLite.Net;

namespace DataStorage.Schema
{
    /// <summary>
    /// One measurement. Blob holds the measurement's data by name (vector, quant, workflow args...)
    /// and is stored through the blob serializer.
    /// </summary>
    [Table("Measurement")]
    public class MeasurementTableRow
    {
        public MeasurementTableRow()
        {
            Blob = new Dictionary<string, object>();
        }

        /// <summary>
        /// An empty id gets a new one here, so rows that refer to this one can be built before it
        /// is written.
        /// </summary>
        public MeasurementTableRow(Guid id)
            : this()
        {
            Id = id == Guid.Empty ? Guid.NewGuid() : id;
        }

        [PrimaryKey, Column("_id")]
        public Guid Id { get; set; }

        public string AppType { get; set; }

        public string AppTypeSearchable { get; set; }

        public Guid BlankId { get; set; }

        public Dictionary<string, object> Blob { get; set; }

        public float Concentration { get; set; }

        /// <summary>
        /// Ticks.
        /// </summary>
        public long DateTime { get; set; }

        public Guid ExperimentId { get; set; }

        public Guid ExperimentSetupId { get; set; }

        public string MeasurementType { get; set; }

        public string WibStatus { get; set; }

        public long WibTypes { get; set; }

        public string ExperimentName { get; set; }

        public string BenchSerialNumber { get; set; }
    }
}
