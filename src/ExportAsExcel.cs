/*
 * Builds CSV text for an experiment's measurements and stores it in the export DTO under the
 * "ExportAsExcel" key. Export first checks for an experiment id. SaveMeasurementsAsCsv then picks
 * a blob processor from the application major type or the application type, and CreateHeader
 * starts the shared _csvLines queue. It gathers measurement rows from every shard, and the
 * processor turns each row into one line; for the two diagnostics types it turns one group-data
 * row into a line instead. CreateHeader may feed the processor a measurement before asking it
 * again for a header. Any exception replaces the output with a single failure line.
 */
using System;
using System.Collections.Generic;
using DataStorage.Controller.Dtos;
using DataStorage.Schema;
using ZENVANIX.DataStorage_PCL;
using ZENVANIX.DataStorage_S;
using ZENVANIX.Resources;
using NServiceKit.Text;
using System.Linq;
using DataContainers;
using DataStorage.SharedObjects;
using DataVectorInterfaces;
using SQLite.Net;

namespace ZENVANIX.DataStorage
{
    using DataStorage = ZENVANIX.DataStorage_PCL.DataStorage;

    public class ExportAsExcel : IExporter
    {
        private readonly ExportDto _exportDto;
        private Queue<string> _csvLines;
        /// <summary>
        /// Set by DetermineBlobProcessor and shared by CreateHeader and both output methods; null
        /// on a fresh instance when neither map knows the request.
        /// </summary>
        private IExportBlobProcessor _blobprocessor;

        /// <summary>
        /// Checked first and keyed by application major type. Each factory receives the application
        /// type string, which only the NucleicAcid and Colorimetrics processors use.
        /// </summary>
        private readonly Dictionary<string, Func<string, IExportBlobProcessor>> _applicationMajorTypeBlobProcessorMap =
            new Dictionary<string, Func<string, IExportBlobProcessor>>
            {
                {"NucleicAcid", applicationType => new NucleicAcidBlobExportProcessor(applicationType)},
                {"MicroArray", notUsed => new MicroArrayBlobExportProcessor()},
                {"ProteinA280", notUsed => new ProteinBlobExportProcessor(false)},
                {"ProteinA205", notUsed => new ProteinA205BlobExportProcessor()},
                {"ProteinsAndLabels", notUsed => new ProteinBlobExportProcessor(true)},
                {"Colorimetrics", applicationType => new ColorimetricsBlobExportProcessor(applicationType)},
                {"Od600", notUsed => new CellCultureBlobExportProcessor()},
                {"Customs", notUsed => new CustomMethodBlobExportProcessor()},
                {"Chemometrics", notUsed => new ChemometricMethodBlobExportProcessor()},
                {"UVVis", notUsed => new UVVisBlobExportProcessor()},
                {"Kinetics", notUsed => new KineticsMethodBlobExportProcessor()},
            };

        /// <summary>
        /// Consulted only when the major type has no entry above, so a request with major type
        /// "Customs" and type "DiagnosticsPV" still gets the custom-method processor.
        /// </summary>
        private readonly Dictionary<string, Func<IExportBlobProcessor>> _applicationTypeBlobProcessorMap = 
            new Dictionary<string, Func<IExportBlobProcessor>>
            {
                {"DiagnosticsIntensityCheck", () => new IntensityCheckBlobExportProcessor()},
                {"DiagnosticsPV", () => new PerformanceVerificationBlobExportProcessor()},
                {"DiagnosticsCamera", () => new PedestalImageCheckBlobExportProcessor()}
            };

        public ExportAsExcel(ExportDto exportDto)
        {
            if (exportDto == null) throw new ArgumentNullException("exportDto");

            _exportDto = exportDto;
        }

        public void Export()
        {
            var resultsAsText = new List<string>();
            try
            {
                // ExperimentId is required even when MeasurementIdList is given, because
                // CreateHeader may query the experiment's measurements.
                if (!_exportDto.RequestParamaters.ContainsKey("ExperimentId")) throw new InvalidOperationException("No ExperimentId in Dto.");

                SaveMeasurementsAsCsv();

                resultsAsText = _csvLines.ToList();
            }
            catch (Exception e)
            {
                // The result then holds only this message; no lines gathered before the exception
                // are kept.
                resultsAsText.Add("ExportAsExcel failed - " + e.Message);
            }

            // The key is written on success and failure alike, replacing any earlier value under
            // that name.
            _exportDto.ResultForEachExportType["ExportAsExcel"] = resultsAsText;
        }

        private void SaveMeasurementsAsCsv()
        {
            var experimentId = _exportDto.RequestParamaters["ExperimentId"];
            var strApplicationMajorType = _exportDto.RequestParamaters["ApplicationMajorType"];
            var strApplicationType = _exportDto.RequestParamaters["ApplicationType"];

            DetermineBlobProcessor(strApplicationMajorType.ToString(), strApplicationType.ToString());

            // Returning here skips CreateHeader, so _csvLines is not created by this call.
            if (_blobprocessor == null) return;

            CreateHeader();
             
            var measurementList = new List<MeasurementTableRow>();
            if (_exportDto.RequestParamaters.ContainsKey("MeasurementIdList"))
            {
                var measIdsStr = _exportDto.RequestParamaters["MeasurementIdList"] as string;
                // The ids arrive as one string in NServiceKit TypeSerializer format. When this
                // list is present it decides which rows are exported, instead of the experiment
                // id.
                var measurementIdList = TypeSerializer.DeserializeFromString<List<Guid>>(measIdsStr);
                measurementList = GetMeasurments(measurementIdList);
            }
            else
            {
                var expirimentIdAsGuid = new Guid(experimentId.ToString());
                // Without an explicit list, only the experiment's Sample measurements are
                // exported.
                measurementList = GetMeasurmentsInExperiment(expirimentIdAsGuid);
            }

            var isPV = strApplicationType.ToString() == "DiagnosticsPV";
            var isIntChk = strApplicationType.ToString() == "DiagnosticsIntensityCheck";

            // Ordinary applications get one line per measurement, in the order the shards returned
            // them.
            if (!isPV && !isIntChk)
            {
                foreach (var measurement in measurementList)
                {
                    OutputToStringList(measurement, _csvLines);
                }
            }
            else
            {
                // Performance verification reads the group data of the last measurement and
                // intensity check reads that of the first. An empty measurement list makes Last or
                // First throw, and Export turns that into its failure line.
                var groupData = GetGroupDataAssociatedWithMeasurement(isPV ?
                    measurementList.Last().Id : measurementList.First().Id);
                // Only the first group-data row is written, even when several are linked.
                if (groupData != null && groupData.Count > 0)
                    OutputGroupDataToStringList(groupData[0], _csvLines);
            }
        }

        private void DetermineBlobProcessor(string applicationMajorType, string applicationType)
        {
            // Major-type entries win over application-type entries. When neither map matches, the
            // field keeps its previous value.
            if (_applicationMajorTypeBlobProcessorMap.ContainsKey(applicationMajorType))
                _blobprocessor = _applicationMajorTypeBlobProcessorMap[applicationMajorType](applicationType);
            else if (_applicationTypeBlobProcessorMap.ContainsKey(applicationType))
                _blobprocessor = _applicationTypeBlobProcessorMap[applicationType]();
        }

        private void CreateHeader()
        {
            // Every run that reaches this point starts from an empty queue.
            _csvLines = new Queue<string>();
            var header = _blobprocessor.GetHeader();
            // A processor with a fixed header returns it without having seen any data.
            if (!string.IsNullOrEmpty(header))
            {
                _csvLines.Enqueue(header);
                return;
            }

            // Otherwise the header depends on data. The experiment's first Sample measurement is
            // processed and the returned line discarded, only so the processor can build its
            // header. This happens even when a MeasurementIdList narrows the export.
            var experimentId = _exportDto.RequestParamaters["ExperimentId"];
            var expirimentIdAsGuid = new Guid(experimentId.ToString());
            var measurementList = GetMeasurmentsInExperiment(expirimentIdAsGuid);
            if (measurementList != null && measurementList.Count > 0)
            {
                _blobprocessor.ProcessBlob(measurementList[0]);
            }
            header = _blobprocessor.GetHeader();
            // If the header is still empty, for example because the experiment has no Sample
            // measurements, the output starts directly with data lines.
            if (!string.IsNullOrEmpty(header))
            {
                _csvLines.Enqueue(header);
            }
        }

        private List<MeasurementTableRow> GetMeasurmentsInExperiment(Guid expirimentIdAsGuid)
        {
            var returnValue = new List<MeasurementTableRow>();
            // Measurements can be in any shard, so every shard is queried and the results are
            // appended shard by shard.
            for (int i = 0; i < DataStorage.ShardArraySize; i++)
            {
                //IMPORTANT - only "Sample" measurements should be used!!!
                var measurementList = DataStorage.MeasurementInfoOperations[i].Search(
                    "SELECT * FROM Measurement WHERE ExperimentId='" + expirimentIdAsGuid +
                    "' AND MeasurementType='Sample'");
                returnValue.AddRange(measurementList);
            }

            return returnValue;
        } 

        private List<MeasurementTableRow> GetMeasurments(IEnumerable<Guid> measurementIdList)
        {
            var returnValue = new List<MeasurementTableRow>();

            // Shards form the outer loop, so rows are grouped by shard first and then by list
            // order. An id listed twice yields its row twice.
            for (int i = 0; i < DataStorage.ShardArraySize; i++)
            {
                foreach (var measId in measurementIdList)
                {
                    var measurementList =
                        DataStorage.MeasurementInfoOperations[i].Search("SELECT * FROM Measurement WHERE _id = '" + measId + "'");
                    // This is the only statement that should not have "Sample" test.
                    // This allows us to save a copied results as Raw Scans
                    foreach (var measurement in measurementList)
                    {
                        returnValue.Add(measurement);
                    }
                }
            }

            return returnValue;
        }

        private void OutputToStringList(MeasurementTableRow measurement, Queue<string> dataLines)
        {
            // Each measurement contributes exactly one queued line: the string ProcessBlob
            // returns.
            if (_blobprocessor == null) return; 
            dataLines.Enqueue(_blobprocessor.ProcessBlob(measurement));
        }

        private List<GroupDataTableRow> GetGroupDataAssociatedWithMeasurement(Guid measurementId)
        {
            // Groups rows link a measurement to group-data ids. Those ids are collected across all
            // shards, then the matching GroupData rows are loaded across all shards.
            var groupIds = GetGroupDataIdsAssociatedWithMeasurement(measurementId);

            return GetGroupDataForGroupIds(groupIds);
        }

        private List<Guid> GetGroupDataIdsAssociatedWithMeasurement(Guid measurementId)
        {
            var groupList = new List<GroupsTableRow>();

            for (int i = 0; i < DataStorage.ShardArraySize; i++)
            {
                var list = DataStorage.GroupsTableOperations[i].Search("SELECT * FROM Groups WHERE MeasurementId='" + measurementId + "'");
                groupList.AddRange(list);
            }

            var returnValue = new List<Guid>();

            foreach (var group in groupList)
            {
                returnValue.Add(group.GroupDataId);
            }
            return returnValue;
        }

        private List<GroupDataTableRow> GetGroupDataForGroupIds(ICollection<Guid> groupIds)
        {
            var returnValue = new List<GroupDataTableRow>();

            for (int i = 0; i < DataStorage.ShardArraySize; i++)
            {
                foreach (var id in groupIds)
                {
                    var list = DataStorage.GroupDataTableOperations[i].Search("SELECT * FROM GroupData WHERE _id='" + id + "'");
                    foreach (var groupData in list)
                    {
                        returnValue.Add(groupData);
                    }
                }
            }
            return returnValue;
        }

        private void OutputGroupDataToStringList(GroupDataTableRow groupdata, Queue<string> dataLines)
        {
            if (_blobprocessor == null) return;
            // The measurement argument is null here, so only the group-data row is handed to the
            // processor.
            dataLines.Enqueue(_blobprocessor.ProcessBlob(null, groupdata));
        }
    }
}
