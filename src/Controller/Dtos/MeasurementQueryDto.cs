using System;
using System.Collections.Generic;
using DataStorage.Schema;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Reads measurement rows: a count, the latest rows up to Limit, or the rows of SqlString.
    /// </summary>
    public class MeasurementQueryDto : DataTransferObject
    {
        public MeasurementQueryDto()
        {
            SqlString = "";
        }

        public string Name { get; set; }

        public Guid ExperimentId { get; set; }

        public bool GetCountOnly { get; set; }

        public int Count { get; set; }

        public string SqlString { get; set; }

        public int Limit { get; set; }

        public List<MeasurementTableRow> ReturnedRows { get; set; }
    }
}
