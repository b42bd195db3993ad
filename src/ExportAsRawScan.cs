/*
 * Exports the raw spectra of an experiment's non-blank measurements as text, in two forms stored
 * in the export DTO. A per-measurement listing goes under "ExportAsRawScan" and a table with one
 * row per measurement goes under "ExportAsRawScanTable". SaveMeasurementsAsRawScans resets both
 * queues and the _headerCreated flag, collects rows from all shards by explicit id list or by
 * experiment, and passes each non-blank row to OutputToStringList. That method deserializes the
 * row's data vector and appends to both queues. It writes the table preamble and column header
 * only once, from the first vector it handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataContainers;
using DataStorage.Controller.Dtos;
using DataStorage.Schema;
using DataStorage.SharedObjects;
using DataVectorInterfaces;
using DataVectorOperations;
using ZENVANIX.CommonUtilities;
using ZENVANIX.DataStorage_PCL;
using ZENVANIX.Resources;
using NServiceKit.Text;

namespace ZENVANIX.DataStorage
{
    using DataStorage = ZENVANIX.DataStorage_PCL.DataStorage;

    public class ExportAsRawScan : IExporter
    {
        private readonly ExportDto _exportDto;
        private Queue<string> _rawScanLine;
        private Queue<string> _rawScanTable;
        /// <summary>
        /// Set once the table preamble and x-value header are queued. It is reset at the start of
        /// each export, so a repeated Export writes a fresh header.
        /// </summary>
        private bool _headerCreated;

        public ExportAsRawScan(ExportDto exportDto)
        {
            if (exportDto == null) throw new ArgumentNullException("exportDto");

            _exportDto = exportDto;
        }

        public void Export()
        {
            var rawScan = new List<string>();
            var rawScanTable = new List<string>();
            try
            {
                if (!_exportDto.RequestParamaters.ContainsKey("ExperimentId")) throw new InvalidOperationException("No ExperimentId in Dto.");

                SaveMeasurementsAsRawScans();

                rawScan = _rawScanLine.ToList();
                rawScanTable = _rawScanTable.ToList();
            }
            catch (Exception e)
            {
                // On failure the listing holds only this message and the table result stays empty,
                // yet both keys are still written.
                rawScan.Add("ExportAsRawScan failed - " + e.Message);
            }

            _exportDto.ResultForEachExportType["ExportAsRawScan"] = rawScan;
            _exportDto.ResultForEachExportType["ExportAsRawScanTable"] = rawScanTable;
        }

        private void SaveMeasurementsAsRawScans()
        {
            var experimentId = _exportDto.RequestParamaters["ExperimentId"];
            // The id is parsed even when a MeasurementIdList is given, so a malformed experiment
            // id fails the whole export.
            var expirimentIdAsGuid = new Guid(experimentId.ToString());

            _rawScanLine = new Queue<string>();
            _rawScanTable = new Queue<string>();
            _headerCreated = false;

            var measurementList = new List<MeasurementTableRow>();
            if (_exportDto.RequestParamaters.ContainsKey("MeasurementIdList"))
            {
                var measIdsStr = _exportDto.RequestParamaters["MeasurementIdList"] as string;
                var measIdsList = TypeSerializer.DeserializeFromString<List<Guid>>(measIdsStr);
                measurementList = GetMeasurments(measIdsList);
            }
            else
            {
                // Every measurement type in the experiment is fetched here; blanks are filtered
                // just below.
                measurementList = GetMeasurmentsInExperiment(expirimentIdAsGuid);
            }

            foreach (var measurement in measurementList)
            {
                // This is a case-insensitive substring test, so types such as "Blank" or
                // "SampleBlank" are skipped.
                if (!(measurement.MeasurementType.ToUpperInvariant().Contains("blank".ToUpperInvariant())))
                {
                    OutputToStringList(measurement);
                }
            }
        }

        private List<MeasurementTableRow> GetMeasurmentsInExperiment(Guid expirimentIdAsGuid)
        {
            var returnValue = new List<MeasurementTableRow>();
            for (int i = 0; i < DataStorage.ShardArraySize; i++)
            {
                var measurementList = DataStorage.MeasurementInfoOperations[i].Search(
                    "SELECT * FROM Measurement WHERE ExperimentId='" + expirimentIdAsGuid + "'");
                returnValue.AddRange(measurementList);
            }

            return returnValue;
        }

        private List<MeasurementTableRow> GetMeasurments(IEnumerable<Guid> measurementIdList)
        {
            var returnValue = new List<MeasurementTableRow>();

            for (int i = 0; i < DataStorage.ShardArraySize; i++)
            {
                // Shards form the outer loop, so rows come grouped by shard, and a repeated id
                // gives a repeated row.
                foreach (var measId in measurementIdList)
                {
                    var measurementList =
                        DataStorage.MeasurementInfoOperations[i].Search("SELECT * FROM Measurement WHERE _id = '" + measId + "'");
                    foreach (var measurement in measurementList)
                    {
                        returnValue.Add(measurement);
                    }
                }
            }

            return returnValue;
        }

        private void OutputToStringList(MeasurementTableRow measurement)
        {
            // get the raw scan from the blob data
            var dataVector = GetDataVector(measurement);
            if (dataVector == null)
            {
                // An error line takes the measurement's place in both outputs, keeping the gap
                // visible among its neighbours.
                _rawScanLine.Enqueue("Error - No Data Vector found");
                _rawScanTable.Enqueue("Error - No Data Vector found");
                return;
            }

            // convert to visible output
            IVectorAxis xAxis, yAxis;
            VectorTools.GetPointers(dataVector, out xAxis, out yAxis);

            double[] xDataArr;  xAxis.GetData(out xDataArr);
            double[] yDataArr;  yAxis.GetData(out yDataArr);

            _rawScanLine.Enqueue(dataVector.Title);
            // The stored time is converted to local time and printed with the culture's short date
            // and short time formats.
            _rawScanLine.Enqueue(dataVector.Time.ToLocalTime().ToShortDateString() + " " + dataVector.Time.ToLocalTime().ToShortTimeString());
            _rawScanLine.Enqueue(ZENVANIXStrings.csvXAxisUnitText + "\t" + yAxis.AxisUnitTextLong);

            // add the sample info as a pre-amble to the entire log if it hasn't been done yet
            if (!_headerCreated)
            {
                // create the title line and add both lines to the main output
                String header = ZENVANIXStrings.strDateAndTime + "\tSample ID\tUsername";

                // The preamble's application and bench serial number come from the first non-blank
                // measurement and stand for the whole table.
                _rawScanTable.Enqueue("Application:\t"+measurement.AppTypeSearchable);
                _rawScanTable.Enqueue(ZENVANIXStrings.strSerialNumLabel + ":\t" + measurement.BenchSerialNumber);
            
                // Each x value becomes a column heading with one decimal, for example 230.0. Later
                // measurements are written under these same headings.
                foreach (double x in xDataArr)
                    header += "\t" + x.ToString("F1");

                _rawScanTable.Enqueue(header);
                _headerCreated = true;
            }
            
            // create the lots of relevant data line and add it to the output
            String line = dataVector.Time.ToLocalTime().ToShortDateString() + " " + dataVector.Time.ToLocalTime().ToShortTimeString() + "\t" + dataVector.Title + "\t ";

            // The "\t " written before the values fills the Username column with a space. Each y
            // value follows with three decimals, for example 0.125.
            foreach (double y in yDataArr)
                line += "\t" + y.ToString("F3");

            _rawScanTable.Enqueue(line);

            // if we have quant data, put it in front of the actual data
            string[] quantData = null;
            // Quant lines are written only when GetWLCalibAndQuant returns true and fills the
            // array. They go between the axis-unit line and the x/y pairs.
            if (ResultsCollection.GetWLCalibAndQuant(dataVector, ref quantData))
                if (quantData != null)
                    foreach (var s in quantData)
                        _rawScanLine.Enqueue(s);


            // finally, output the actual data now
            for (int i = 0; i < xDataArr.Length; i++)
                _rawScanLine.Enqueue(xDataArr[i].ToString("F1") + "\t" + yDataArr[i].ToString("F3"));

            // A trailing line-break entry separates one measurement's block from the next.
            _rawScanLine.Enqueue("\r\n");
        }

        private static IDataVector GetDataVector(MeasurementTableRow measurement)
        {
            if (measurement == null) throw new ArgumentNullException("measurement");

            // A row without a blob, or without an IDataVector entry, yields null, which the caller
            // reports as an error line.
            if (measurement.Blob == null || !measurement.Blob.ContainsKey("IDataVector")) return null;

            var iDataVectorStr = (string) measurement.Blob["IDataVector"];
            return SerializeUtils.DeserializeDVFromString(iDataVectorStr);
        }
    }
}
