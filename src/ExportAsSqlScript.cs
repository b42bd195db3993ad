/*
 * Turns one experiment's stored rows into a list of SQL statements that recreate them in another
 * database. Export runs the steps in a fixed order: the measurement step creates the queue and
 * returns measurement ids, and the tag and group steps read rows for those ids. The group step
 * also returns GroupData ids for the data step, and a version check is appended last. Every data
 * statement is an INSERT OR REPLACE ending with ';\n', so the lines can be joined into one script.
 * Any failure discards the partial script and leaves only an error message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataStorage.Controller.Dtos;
using DataStorage.Schema;
using ZENVANIX.CommonUtilities;
using ZENVANIX.DataStorage_PCL;
using ZENVANIX.DataStorage_S;

namespace ZENVANIX.DataStorage
{
    using DataStorage = ZENVANIX.DataStorage_PCL.DataStorage;

    public class ExportAsSqlScript : IExporter
    {
        private readonly ExportDto _exportDto;

        public ExportAsSqlScript(ExportDto exportDto)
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
                    throw new InvalidOperationException("No ExperimentId in Dto.");
                var measurmentIds = SaveMeasurementsAsSqlScriptAndReturnIds();
                // The measurement step returns a List, so the cast reuses it; both the tag and the
                // group step read these ids.
                var measumentIdList = measurmentIds as IList<Guid> ?? measurmentIds.ToList();
                SaveTagsAsSqlScript(measumentIdList);
                var groupDataIds = SaveGroupsAsSqlScriptAndReturnGroupDataIds(measumentIdList);
                // Consumes the ids returned by the group step, so it has to follow that step.
                SaveGroupDataAsSqlScript(groupDataIds);
                // Appended after all data statements, so it is the script's final line.
                SaveVersionSoIfVersionsDoNotMatchTheScriptErrors();
                // Copied only after every step succeeded; on an exception result is still empty
                // and gets only the message below, 'ExportAsSqlScript failed - ' plus the
                // exception text.
                result = _sqlScript.ToList();
            }
            catch (Exception ex)
            {
                result.Add("ExportAsSqlScript failed - " + ex.Message);
            }
            _exportDto.ResultForEachExportType["ExportAsSqlScript"] = result;
        }
        /// <summary>
        /// Parses the experiment id, creates the shared queue, then queries each shard for the
        /// experiment's measurements and emits one insert per row in shard order, returning their
        /// ids in that same order.
        /// </summary>
        private IEnumerable<Guid> SaveMeasurementsAsSqlScriptAndReturnIds()
        {
            var expirimentIdAsString = _exportDto.RequestParamaters["ExperimentId"];
            var expirimentIdAsGuid = new Guid(expirimentIdAsString.ToString());

            _sqlScript = new Queue<string>();
            var measurements = new List<MeasurementTableRow>();
            for (var shardIndex = 0; shardIndex < DataStorage.ShardArraySize; shardIndex++)
            {
                var tempMeasurements = DataStorage.MeasurementInfoOperations[shardIndex].Search("SELECT * FROM Measurement WHERE ExperimentId='" + expirimentIdAsGuid.ToString() + "'");
                measurements.AddRange(tempMeasurements);
            }

            var measurementGuids = new Queue<Guid>();
            var serializer = new CustomOrmSerializer();
            foreach (var measurement in measurements)
            {
                 // Fourteen placeholders map to the fourteen listed columns in order; every value,
                 // numbers included, is written inside single quotes.
                 const string insertStatement = "INSERT OR REPLACE INTO Measurement (_id, AppType, AppTypeSearchable, BlankId, Blob, Concentration, DateTime, ExperimentId, ExperimentSetupId, MeasurementType, WibStatus, WibTypes,ExperimentName,BenchSerialNumber) VALUES ('{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}','{10}','{11}','{12}','{13}');\n";
                // Each value is formatted through SQLFormatProvider; null strings are passed as
                // empty strings and a null blob is serialized as an empty dictionary.
                _sqlScript.Enqueue(string.Format(new SQLFormatProvider()
                    , insertStatement
                    , measurement.Id
                    , measurement.AppType ?? string.Empty
                    , measurement.AppTypeSearchable ?? string.Empty
                    , measurement.BlankId
                    , serializer.SerializeToString(measurement.Blob ?? new Dictionary<string, object>())
                    , measurement.Concentration
                    , measurement.DateTime
                    , measurement.ExperimentId
                    , measurement.ExperimentSetupId
                    , measurement.MeasurementType ?? string.Empty
                    , measurement.WibStatus ?? string.Empty
                    , measurement.WibTypes
                    , measurement.ExperimentName ?? string.Empty
                    , measurement.BenchSerialNumber ?? string.Empty));
                measurementGuids.Enqueue(measurement.Id);
            }

            return measurementGuids.ToList();
        }

        /// <summary>
        /// Emits one Tags insert per tag of each measurement, gathered from every shard;
        /// measurements with no tags add nothing.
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
                const string insertStatement = "INSERT OR REPLACE INTO Tags (_id, Label, MeasurementId, Tags) VALUES ('{0}','{1}','{2}','{3}');\n";
                foreach (var tag in tags)
                {
                    _sqlScript.Enqueue(string.Format(new SQLFormatProvider(), insertStatement, tag.Id, tag.Label ?? string.Empty, tag.MeasurementId, tag.Tags ?? string.Empty));
                }
            }
        }

        /// <summary>
        /// Emits one Groups insert per group row of each measurement and queues its GroupDataId;
        /// ids are returned one per group, so two groups sharing a GroupDataId yield that id twice.
        /// </summary>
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

        /// <summary>
        /// Looks up each GroupData id on every shard and emits an insert per matching row; a
        /// repeated id emits the same statement again.
        /// </summary>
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

        /// <summary>
        /// Appends a guard compared against DataStorage.SchemaVersion: if the stored version equals
        /// it, e.g. both 7, the SELECT yields no row and nothing is inserted; if it differs, a row
        /// with a NULL Version is inserted; with no stored version the comparison is NULL and
        /// nothing is inserted.
        /// </summary>
        private void SaveVersionSoIfVersionsDoNotMatchTheScriptErrors()
        {
            _sqlScript.Enqueue("INSERT INTO Version (Version) SELECT NULL WHERE (SELECT Version FROM Version) <> " + DataStorage.SchemaVersion + ";\n");
        }

        /// <summary>
        /// Script lines for the current Export call; created by the measurement step, which must
        /// run before the other steps enqueue.
        /// </summary>
        private Queue<string> _sqlScript;
    }
}
