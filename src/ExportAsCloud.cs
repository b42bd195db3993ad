/*
 * Builds a JSON document for one experiment and stores it as this exporter's result. Export first
 * checks for an ExperimentId parameter. SaveMeasurementsAsSqlScriptAndReturnIds then reads the
 * experiment's measurement rows from every shard, creates the output queue, fills a shared
 * ExperimentJSON and returns the measurement ids. SaveTagsAsSqlScript adds those measurements'
 * tags to the same object. Only after both steps is the object serialized and queued, so on
 * success the result holds one JSON string, or none when no measurement matched; any exception
 * leaves a single error message instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataStorage.Controller.Dtos;
using DataStorage.Schema;
using ZENVANIX.CommonUtilities;
using ZENVANIX.DataStorage_PCL;
using ZENVANIX.DataStorage_S;
using NServiceKit.Text;
using SQLite.Net;
using Enumerable = System.Linq.Enumerable;

namespace ZENVANIX.DataStorage
{
    using DataStorage = ZENVANIX.DataStorage_PCL.DataStorage;

    /// <summary>
    /// Exporter registered under the name ExportAsCloud; each Export call rebuilds its queue and
    /// document, and the two private fields at the end carry state between the steps of that call.
    /// </summary>
    public class ExportAsCloud : IExporter
    {
        /// <summary>
        /// Request object read for ExperimentId and written with the result; the constructor
        /// rejects null, so later code never checks it.
        /// </summary>
        private readonly ExportDto _exportDto;

        public ExportAsCloud(ExportDto exportDto)
        {
            if (exportDto == null) throw new ArgumentNullException("exportDto");
            _exportDto = exportDto;
        }
        public void Export()
        {
            var result = new List<string>();
            try
            {
                if (!_exportDto.RequestParamaters.ContainsKey("ExperimentId"))
                {
                    throw new InvalidOperationException("No ExperimentId in Dto.");
                }
                // Cleared first so a document left from an earlier Export call on this instance is
                // not serialized again when this run finds no measurements.
                _expJSON = null;
                var measurmentIds = SaveMeasurementsAsSqlScriptAndReturnIds();
                // The measurement step returns a List, so the cast reuses it; ToList only runs if
                // a lazy sequence were returned.
                var measurementIdList = measurmentIds as IList<Guid> ?? measurmentIds.ToList();
                SaveTagsAsSqlScript(measurementIdList);
                // Null when no measurement matched; then nothing is queued and the stored result
                // is an empty list.
                if (_expJSON != null)
                {
                    _sqlScript.Enqueue(JsonSerializer.SerializeToString(_expJSON));
                }
                // Copied only on success; if anything above throws, result is still the empty list
                // from the start and receives just the error message below.
                result = _sqlScript.ToList();
                
            }
            catch (Exception ex)
            {
                // For example, ExperimentId text that is not a Guid makes the Guid constructor
                // throw FormatException, and the stored result is one line starting with
                // 'ExportAsCloud - '.
                result.Add("ExportAsCloud - " + ex.Message);
            }
            // Stored under this exporter's name whether the run succeeded or failed, so the caller
            // finds an entry either way.
            _exportDto.ResultForEachExportType["ExportAsCloud"] = result;
        }
        /// <summary>
        /// Parses the experiment id, creates the output queue, gathers matching rows from every
        /// shard, builds _expJSON from them and returns their ids in gathered order; must run
        /// before the tag step, which reads _expJSON.
        /// </summary>
        private IEnumerable<Guid> SaveMeasurementsAsSqlScriptAndReturnIds()
        {
            var expirimentIdAsString = _exportDto.RequestParamaters["ExperimentId"];
            // Parsing first means an invalid id throws before any shard is queried, and the query
            // text uses the Guid's canonical form.
            var expirimentIdAsGuid = new Guid(expirimentIdAsString.ToString());

            _sqlScript = new Queue<string>();
            var measurements = new List<MeasurementTableRow>();
            // Rows are appended shard by shard, so the first measurement used below is the first
            // row of the lowest-numbered shard that had any.
            for (var shardIndex = 0; shardIndex < DataStorage.ShardArraySize; shardIndex++)
            {
                var tempMeasurements = DataStorage.MeasurementInfoOperations[shardIndex].Search("SELECT * FROM Measurement WHERE ExperimentId='" + expirimentIdAsGuid.ToString() + "'");
                measurements.AddRange(tempMeasurements);
            }
            // Fallback version strings that stay in place unless the first measurement's
            // WorkflowArgs supply their own.
            string softwareVersion = "1.0";
            string firmwareVersion = "144";

            if (measurements.Count > 0)
            {
                if (measurements[0].Blob != null && measurements[0].Blob.ContainsKey("WorkflowArgs"))
                {
                    // The WorkflowArgs blob entry is cast to string and parsed as a
                    // string-to-string dictionary; keys are matched as written, e.g. a dictionary
                    // holding only softwareversion changes the software version and keeps the
                    // firmware fallback.
                    string workflowArgsJSON = (string) measurements[0].Blob["WorkflowArgs"];
                    Dictionary<string, string> workflowArgs =
                        TypeSerializer.DeserializeFromString<Dictionary<string, string>>(workflowArgsJSON);
                    if (workflowArgs != null)
                    {
                        if (workflowArgs.ContainsKey("softwareversion"))
                        {
                            softwareVersion = workflowArgs["softwareversion"];
                        }
                        else
                        {
                            softwareVersion = "1.0";
                        }

                        if (workflowArgs.ContainsKey("firmwareversion"))
                        {
                            firmwareVersion = workflowArgs["firmwareversion"];
                        }
                        else
                        {
                            firmwareVersion = "144";
                        }
                    }
                }
            }


            var measurementGuids = new Queue<Guid>();
            var serializer = new CustomOrmSerializer();

            if (measurements.Count > 0)
            {
                // Experiment-level fields all come from the first row; every row, the first
                // included, also gets its own MeasurementCollection entry.
                _expJSON = new ExperimentJSON();
                var firstMeasurement = measurements[0];
                _expJSON.AppType = firstMeasurement.AppType;
                _expJSON.AppTypeSearchable = firstMeasurement.AppTypeSearchable;
                _expJSON.BenchSerialNumber = firstMeasurement.BenchSerialNumber;
                _expJSON.BenchModelName = "NanoDrop One";
                _expJSON.RunDate = firstMeasurement.DateTime.ToString();
                _expJSON.ExperimentId = firstMeasurement.ExperimentId.ToString();
                // Only the experiment-level name passes through StripBadChars; each
                // MeasurementJSON keeps the raw name.
                _expJSON.ExperimentName = StripBadChars(firstMeasurement.ExperimentName);
                _expJSON.SoftwareVersion = softwareVersion;
                _expJSON.FirmwareVersion = firmwareVersion;

                foreach (var measurement in measurements)
                {
                    var measurementJson = new MeasurementJSON();
                    measurementJson.BlankId = measurement.BlankId.ToString();
                    // A null blob is serialized as an empty dictionary, so every entry gets blob
                    // text.
                    measurementJson.Blob = serializer.SerializeToString(measurement.Blob ?? new Dictionary<string, object>());
                    measurementJson.Concentration = measurement.Concentration;
                    measurementJson.DateTime = measurement.DateTime.ToString();
                    measurementJson.ExperimentId = measurement.ExperimentId.ToString();
                    measurementJson.ExperimentName = measurement.ExperimentName;
                    measurementJson.ExperimentSetupId = measurement.ExperimentSetupId.ToString();
                    measurementJson.MeasurementType = measurement.MeasurementType;
                    measurementJson.WibStatus = measurement.WibStatus;
                    measurementJson.WibTypes = measurement.WibTypes;
                    measurementJson._id = measurement.Id.ToString();
                    _expJSON.MeasurementCollection.Add(measurementJson);
                    // Ids are queued in the same order the rows were added to
                    // MeasurementCollection.
                    measurementGuids.Enqueue(measurement.Id);
                }

            }
            return measurementGuids.ToList();
        }
        /// <summary>
        /// For each measurement id, gathers its tag rows from every shard and appends them to
        /// _expJSON.TagsCollection, grouped by measurement in input order and by shard within each
        /// measurement; an empty id list adds nothing.
        /// </summary>
        private void SaveTagsAsSqlScript(IEnumerable<Guid> maeasurementIds)
        {
            foreach (var mId in maeasurementIds)
            {
                var measurementId = mId;
                var tags = new List<TagsTableRow>();
                for (var shardIndex = 0; shardIndex < DataStorage.ShardArraySize; shardIndex++)
                {
                    var tempTagList = DataStorage.TagInfoOperations[shardIndex].Search("SELECT * FROM Tags WHERE MeasurementId='" + measurementId.ToString() + "'");
                    tags.AddRange(tempTagList);
                }
                // When no document was built, the tag rows that were read are dropped.
                if (_expJSON != null)
                {
                    foreach (var tag in tags)
                    {
                        var tagJson = new TagsJSON();
                        tagJson.Label = tag.Label;
                        tagJson.MeasurementId = tag.MeasurementId.ToString();
                        tagJson.Tags = tag.Tags;
                        tagJson._id = tag.Id.ToString();
                        _expJSON.TagsCollection.Add(tagJson);
                    }
                }
            }
        }
        private IEnumerable<Guid> SaveGroupsAsSqlScriptAndReturnGroupDataIds(IEnumerable<Guid> maeasurementIds)
        {
            var groupDataIds = new Queue<Guid>();
            foreach (var mId in maeasurementIds)
            {
                var measurementId = mId;
                var groups = new List<GroupsTableRow>();
                for (var shardIndex = 0; shardIndex < DataStorage.ShardArraySize; shardIndex++)
                {
                    var tempGroups = DataStorage.GroupsTableOperations[shardIndex].Search("SELECT * FROM Groups WHERE MeasurementId='" + measurementId.ToString() + "'");
                    groups.AddRange(tempGroups);
                }
                const string insertStatement = "INSERT OR REPLACE INTO Groups (_id, GroupDataId, GroupId, GroupKey, ItemSpecificData, MeasurementId) VALUES ('{0}','{1}','{2}','{3}','{4}','{5}');\n";
                
                foreach (var group in groups)
                {
                    _sqlScript.Enqueue(string.Format(new SQLFormatProvider(), insertStatement, group.Id, group.GroupDataId, group.GroupId
                        , group.GroupKey ?? string.Empty, group.ItemSpecificData ?? string.Empty, group.MeasurementId));
                    groupDataIds.Enqueue(group.GroupDataId);
                }
            }
            return groupDataIds;
        }
        private void SaveGroupDataAsSqlScript(IEnumerable<Guid> groupDataIds)
        {
            foreach (var g in groupDataIds)
            {
                var groupDataId = g;
                var groupData = new List<GroupDataTableRow>();
                for (var shardIndex = 0; shardIndex < DataStorage.ShardArraySize; shardIndex++)
                {
                    var tempGroupData = DataStorage.GroupDataTableOperations[shardIndex].Search("SELECT * FROM GroupData WHERE _id='" + groupDataId.ToString() + "'");
                    groupData.AddRange(tempGroupData);
                }
                const string insertStatement = "INSERT OR REPLACE INTO GroupData (_id, BlobData) VALUES ('{0}','{1}');\n";
                foreach (var gd in groupData)
                {
                    _sqlScript.Enqueue(string.Format(new SQLFormatProvider(), insertStatement, gd.Id, gd.BlobData ?? string.Empty));
                }
            }
        }
        private void SaveVersionSoIfVersionsDoNotMatchTheScriptErrors()
        {

        }

        /// <summary>
        /// Replaces backslash, slash and colon with underscores, e.g. 'Run 1/2: A' becomes 'Run
        /// 1_2_ A'; a null name throws NullReferenceException, which Export turns into its error
        /// result.
        /// </summary>
        private string StripBadChars(string datain)
        {
            datain = datain.Replace('\\', '_');
            datain = datain.Replace('/', '_');
            datain = datain.Replace(':', '_');
            return datain;
        }
        /// <summary>
        /// Output lines for one Export call; created fresh by the measurement step, so that step
        /// must run before anything is enqueued.
        /// </summary>
        private Queue<string> _sqlScript;
        /// <summary>
        /// Document shared by the measurement and tag steps; null until measurements are found.
        /// </summary>
        private ExperimentJSON _expJSON;
    }

    /// <summary>
    /// Root object serialized to JSON: experiment-level fields plus the measurement and tag lists.
    /// </summary>
    internal class ExperimentJSON
    {
        public string AppType { get; set; }
        public string AppTypeSearchable { get; set; }
        public string BenchSerialNumber { get; set; }
        public string BenchModelName { get; set; }
        public string RunDate { get; set; }
        public string ExperimentId { get; set; }
        public string ExperimentName { get; set; }
        public string SoftwareVersion { get; set; }
        public string FirmwareVersion { get; set; }
        public List<MeasurementJSON> MeasurementCollection { get; set; }
        public List<TagsJSON> TagsCollection { get; set; }

        /// <summary>
        /// Both lists start empty so the export steps can add to them without null checks.
        /// </summary>
        public ExperimentJSON()
        {
            MeasurementCollection = new List<MeasurementJSON>();
            TagsCollection = new List<TagsJSON>();
        }


    }

    /// <summary>
    /// JSON form of one measurement row, with ids and dates held as text and Blob holding the
    /// serializer's output.
    /// </summary>
    internal class MeasurementJSON
    {

        public string BlankId { get; set; }
        public string Blob { get; set; }
        public float Concentration { get; set; }
        public string DateTime { get; set; }
        public string ExperimentId { get; set; }
        public string ExperimentName { get; set; }
        public string ExperimentSetupId { get; set; }
        public string MeasurementType { get; set; }
        public string WibStatus { get; set; }
        public long WibTypes { get; set; }
        public string _id { get; set; }
    }

    /// <summary>
    /// JSON form of one tag row, linked to its measurement through the MeasurementId text.
    /// </summary>
    internal class TagsJSON
    {
        public string Label { get; set; }
        public string MeasurementId { get; set; }
        public string Tags { get; set; }
        public string _id { get; set; }

    }
}
