/*
 * Builds a standalone SQLite file for one experiment by reading rows from every shard and
 * inserting them into a fresh database. The path, or an error text, goes into the DTO's result map
 * under "ExportAsDb". Measurements are found by ExperimentId, then tags and groups by each
 * measurement's id, then group data by each group's GroupDataId. All inserts on the target run in
 * one transaction that is committed at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DataStorage.Controller.Dtos;

namespace ZENVANIX.DataStorage_PCL
{
    /// <summary>
    /// Copies one experiment (its measurements, their tags and groups, and the groups' data, from
    /// every shard) into a new database "ExperimentId.db" in the temp folder, with the store's
    /// tables. The result is that file's path.
    /// </summary>
    public class ExportAsDb : IExporter
    {
        private readonly ExportDto _exportDto;

        public ExportAsDb(ExportDto exportDto)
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
                // Text that is not a Guid throws here and is reported through the catch below.
                var experimentId = new Guid(_exportDto.RequestParamaters["ExperimentId"].ToString());
                var path = Path.Combine(Path.GetTempPath(), experimentId + ".db");
                // Clears an earlier export of the same experiment so none of its old rows stay in
                // the new file.
                File.Delete(path);
                using (var target = DataStorage.OpenDatabase(path))
                {
                    target.BeginTransaction();
                    foreach (var measurement in FromAllShards(i => DataStorage.MeasurementInfoOperations[i].Search("SELECT * FROM Measurement WHERE ExperimentId = @p0", experimentId)))
                    {
                        // InsertOrReplace keys on the primary key, so a row that is read more than
                        // once is stored only once.
                        target.InsertOrReplace(measurement);
                        foreach (var tag in FromAllShards(i => DataStorage.TagInfoOperations[i].Search("SELECT * FROM Tags WHERE MeasurementId = @p0", measurement.Id)))
                        {
                            target.InsertOrReplace(tag);
                        }
                        foreach (var group in FromAllShards(i => DataStorage.GroupsTableOperations[i].Search("SELECT * FROM Groups WHERE MeasurementId = @p0", measurement.Id)))
                        {
                            target.InsertOrReplace(group);
                            foreach (var groupData in FromAllShards(i => DataStorage.GroupDataTableOperations[i].Search("SELECT * FROM GroupData WHERE _id = @p0", group.GroupDataId)))
                            {
                                target.InsertOrReplace(groupData);
                            }
                        }
                    }
                    target.Commit();
                }
                result.Add(path);
            }
            catch (Exception ex)
            {
                // A failure goes into the same list as a path would, so the caller can only tell
                // the two apart by this prefix.
                result.Add("ExportAsDb failed - " + ex.Message);
            }
            _exportDto.ResultForEachExportType["ExportAsDb"] = result;
        }

        /// <summary>
        /// Runs the query once for each shard index from 0 to ShardArraySize - 1 and joins the
        /// results in shard order; with three shards, that is three queries.
        /// </summary>
        private static List<T> FromAllShards<T>(Func<int, List<T>> search)
        {
            var rows = new List<T>();
            for (int i = 0; i < DataStorage.ShardArraySize; i++)
            {
                rows.AddRange(search(i));
            }
            return rows;
        }
    }
}
