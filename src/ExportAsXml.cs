/*
 * Collects the text stored under the 'IDataVector' blob key of selected measurements and stores
 * those strings as this exporter's result. Export requires an ExperimentId, then
 * SaveMeasurementsAsXml picks measurements either from an optional 'MeasurementIdList' parameter
 * or from the whole experiment. Each measurement with non-empty text contributes one line, passed
 * on exactly as stored in the blob. A failure replaces the result with one error message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataStorage.Controller.Dtos;
using DataStorage.Schema;
using ZENVANIX.CommonUtilities;
using ZENVANIX.DataStorage_PCL;
using NServiceKit.Text;

namespace ZENVANIX.DataStorage
{
    using DataStorage = ZENVANIX.DataStorage_PCL.DataStorage;

    public class ExportAsXml : IExporter
    {
        private readonly ExportDto _exportDto;

        public ExportAsXml(ExportDto exportDto)
        {
            if (exportDto == null) throw new ArgumentNullException("exportDto");
            _exportDto = exportDto;
        }
        public void Export()
        {
            var result = new List<string>();
            try
            {
                if (!_exportDto.RequestParamaters.ContainsKey("ExperimentId")) throw new InvalidOperationException("No ExperimentId in Dto.");
                SaveMeasurementsAsXml();
                result = _rawScanLine.ToList();
            }
            catch (Exception ex)
            {
                result.Add("ExportAsXml failed - " + ex.Message);
            }
            _exportDto.ResultForEachExportType["ExportAsXml"] = result;
        }
        private void SaveMeasurementsAsXml()
        {
            var expirimentIdAsString = _exportDto.RequestParamaters["ExperimentId"];
            // The experiment id is parsed even when an id list is given, so an invalid
            // ExperimentId fails the export either way.
            var expirimentIdAsGuid = new Guid(expirimentIdAsString.ToString());
            _rawScanLine = new Queue<string>();
            List<MeasurementTableRow> measurements;
            if (_exportDto.RequestParamaters.ContainsKey("MeasurementIdList"))
            {
                var measurementIdListText = _exportDto.RequestParamaters["MeasurementIdList"] as string;
                // The parameter text is turned into a list of Guids by TypeSerializer; on this
                // path ExperimentId does not filter the rows.
                var measurementIdList = TypeSerializer.DeserializeFromString<List<Guid>>(measurementIdListText);
                measurements = GetMeasurments(measurementIdList);
            }
            else
            {
                measurements = GetMeasurmentsInExperiment(expirimentIdAsGuid);
            }
                
            
            foreach (var measurement in measurements)
            {
                OutputToStringList(measurement);
            }

        }

        private List<MeasurementTableRow> GetMeasurmentsInExperiment(Guid expirimentIdAsGuid)
        {
            var measurements = new List<MeasurementTableRow>();
            for (var shardIndex = 0; shardIndex < DataStorage.ShardArraySize; shardIndex++)
            {
                var tempMeasurements = DataStorage.MeasurementInfoOperations[shardIndex].Search("SELECT * FROM Measurement WHERE ExperimentId='" + expirimentIdAsGuid.ToString() + "'");
                measurements.AddRange(tempMeasurements);
            }

            return measurements;
        }

        /// <summary>
        /// Shards form the outer loop, so results come back grouped by shard: ids A and B on shards
        /// 0 and 1 arrive as 0A, 0B, 1A, 1B, not in list order.
        /// </summary>
        private List<MeasurementTableRow> GetMeasurments(IEnumerable<Guid> measurementIdList)
        {
            var measurments = new List<MeasurementTableRow>();
            for (var shardIndex = 0; shardIndex < DataStorage.ShardArraySize; shardIndex++)
            {
                foreach (var id in measurementIdList)
                {
                    foreach (var m in DataStorage.MeasurementInfoOperations[shardIndex].Search("SELECT * FROM Measurement WHERE _id = '" + id + "'"))
                    {
                        measurments.Add(m);
                    }
                }
            }

            return measurments;
        }

        private void OutputToStringList(MeasurementTableRow measurement)
        {
            var output = GetDataVectorString(measurement);
            // Measurements without the key, or with empty text, add no line.
            if (!string.IsNullOrEmpty(output))
            {
                _rawScanLine.Enqueue(output);
            }
        }

        private static string GetDataVectorString(MeasurementTableRow measurement)
        {
            if (measurement == null) throw new ArgumentNullException("measurement");
            // Null when the blob is missing or lacks the key; a non-string value under the key
            // throws InvalidCastException.
            return measurement.Blob == null || !measurement.Blob.ContainsKey("IDataVector") ? null : (string)measurement.Blob["IDataVector"];
        }
        /// <summary>
        /// Result lines for the current Export call, recreated on each SaveMeasurementsAsXml run.
        /// </summary>
        private Queue<string> _rawScanLine;
    }
}
