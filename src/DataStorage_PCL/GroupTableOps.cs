using System;
using System.Collections.Generic;
using System.Linq;
using DataStorage.Controller.Dtos;
using DataStorage.Schema;
using SQLite.Net;

namespace ZENVANIX.DataStorage_PCL
{
    /// <summary>
    /// Experiment-level reads of one shard: experiment lists, application types and counts from
    /// the Measurement table, and the stored methods from Groups and GroupData.
    /// </summary>
    public class GroupTableOps
    {
        private readonly SQLiteConnection _db;

        public GroupTableOps(SQLiteConnection db)
        {
            _db = db;
        }

        /// <summary>
        /// One entry per Measurement row the SQL returns. AppType reads "MajorType^ApplicationType".
        /// </summary>
        public List<ExperimentDetails> Search(string sql, params object[] args)
        {
            return _db.Query<MeasurementTableRow>(sql, args).Select(row =>
            {
                var details = new ExperimentDetails { ExperimentId = row.ExperimentId, ExperimentName = row.ExperimentName, ApplicationType = row.AppType };
                if (row.AppType != null && row.AppType.Contains("^"))
                {
                    var types = row.AppType.Split('^');
                    details.ApplicationMajorType = types[0];
                    details.ApplicationType = types[1];
                }
                return details;
            }).ToList();
        }

        public int GetCount(string sql)
        {
            return Convert.ToInt32(_db.ExecuteScalar(sql) ?? 0);
        }

        /// <summary>
        /// The application types in a "|"-joined list of app types that the SQL returns.
        /// </summary>
        public IEnumerable<string> GetAppTypes(string sql)
        {
            return GetValues(sql).Select(v => v.Contains("^") ? v.Split('^')[1] : v).Distinct().ToList();
        }

        /// <summary>
        /// The major types in a "|"-joined list of app types that the SQL returns; values that
        /// carry no major type are left out.
        /// </summary>
        public IEnumerable<string> GetAppMajorTypes(string sql)
        {
            return GetValues(sql).Where(v => v.Contains("^")).Select(v => v.Split('^')[0]).Distinct().ToList();
        }

        public IEnumerable<string> GetSearchableAppTypes(string sql)
        {
            return GetValues(sql).Distinct().ToList();
        }

        public List<CustomMethodDetails> GetCustomMethods()
        {
            return GetMethods("CUSTOMMETHODWITHFORMULA", "CUSTOMMETHODWITHSTANDARD");
        }

        public List<CustomMethodDetails> GetChemometricMethods()
        {
            return GetMethods("CHEMOMETRICMETHOD");
        }

        public List<CustomMethodDetails> GetKineticsMethods()
        {
            return GetMethods("KINETICS");
        }

        private IEnumerable<string> GetValues(string sql)
        {
            var joined = _db.ExecuteScalar(sql) as string ?? string.Empty;
            return joined.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// MethodDetails is the group's ItemSpecificData (name and description) and
        /// SerializedParametersInfo its GroupData; name and validity are left to the caller.
        /// </summary>
        private List<CustomMethodDetails> GetMethods(params string[] groupKeys)
        {
            var keys = string.Join(", ", groupKeys.Select((k, i) => "@p" + i));
            return _db.Query<CustomMethodDetails>("SELECT Groups.GroupId, Groups.GroupKey AS MethodType, Groups.ItemSpecificData AS MethodDetails, GroupData.BlobData AS SerializedParametersInfo FROM Groups JOIN GroupData ON GroupData._id = Groups.GroupDataId WHERE Groups.GroupKey IN (" + keys + ") ORDER BY Groups.rowid", groupKeys);
        }
    }
}
