/*
 * Turns one custom method's rows in the Groups and GroupData tables of shard 0 into a script of
 * INSERT OR REPLACE statements. The script is stored in the export DTO under
 * "ExportCustomMethodSqlScript". SaveGroupAsSqlScriptAndReturnIds creates the _sqlScript queue,
 * writes one Groups statement per matching row and returns their GroupDataIds.
 * SaveGroupDataAsSqlScript then appends GroupData statements to that same queue, so it must run
 * second, and every Groups statement precedes the GroupData ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataStorage.Controller.Dtos;
using ZENVANIX.DataStorage_PCL;
using ZENVANIX.DataStorage_S;
using SQLite.Net;

namespace ZENVANIX.DataStorage
{
    using DataStorage = ZENVANIX.DataStorage_PCL.DataStorage;

    public class ExportCustomMethodSqlScript : IExporter
    {
        private readonly ExportDto _exportDto;
        private Queue<string> _sqlScript;
        private SQLiteConnection _db;

        public ExportCustomMethodSqlScript(ExportDto exportDto)
        {
            if (exportDto == null) throw new ArgumentNullException("exportDto");

            _exportDto = exportDto;
        }

        public void Export()
        {
            var resultsAsText = new List<string>();
            try
            {
                if (!_exportDto.RequestParamaters.ContainsKey("CustomMethodId")) throw new InvalidOperationException("No Custom Method GroupId in Dto.");

                _db = DataStorage.DbRepository[0].Db;
                
                var groupDataIds = SaveGroupAsSqlScriptAndReturnIds();
                SaveGroupDataAsSqlScript(groupDataIds.ToList());

                resultsAsText = _sqlScript.ToList();
            }
            catch (Exception e)
            {
                // On any failure the result is this single message, with no partial script.
                resultsAsText.Add("ExportCustomMethodsSqlScript failed - " + e.Message);
            }

            _exportDto.ResultForEachExportType["ExportCustomMethodSqlScript"] = resultsAsText;
        }

        private IEnumerable<Guid> SaveGroupAsSqlScriptAndReturnIds()
        {
            var groupIdObj = _exportDto.RequestParamaters["CustomMethodId"];
            var groupId = new Guid(groupIdObj.ToString());
            _sqlScript = new Queue<string>();

            // Only shard 0 is searched for the method's Groups rows.
            var groupList = DataStorage.GroupsTableOperations[0].Search("SELECT * FROM Groups WHERE GroupId='" + groupId + "'");
            var idList = new Queue<Guid>();
            var ormSerializer = new CustomOrmSerializer();
            foreach (var group in groupList)
            {
                // Each value is formatted through SQLFormatProvider and wrapped in single quotes,
                // and each statement ends with a newline.
                _sqlScript.Enqueue(
                    string.Format(new SQLFormatProvider(),
                        "INSERT OR REPLACE INTO Groups (GroupDataId,GroupKey,MeasurementId,GroupId,ItemSpecificData,_id)  VALUES ('{0}','{1}','{2}','{3}','{4}','{5}');\n",
                        group.GroupDataId, group.GroupKey, group.MeasurementId, group.GroupId, group.ItemSpecificData, group.Id));

                // One id is kept per Groups row, in row order. Duplicates are kept, so group data
                // shared by two rows gets two identical statements.
                idList.Enqueue(group.GroupDataId);
            }

            return idList.ToList();
        }

        private void SaveGroupDataAsSqlScript(IEnumerable<Guid> GroupDataIdsIn)
        {
            foreach (var id in GroupDataIdsIn)
            {
                // GroupData rows are also looked up in shard 0 only, one query per id.
                var list = DataStorage.GroupDataTableOperations[0].Search("SELECT * FROM GroupData WHERE _id='" + id + "'");
                var ormSerializer = new CustomOrmSerializer();
                foreach (var groupData in list)
                {
                    _sqlScript.Enqueue(
                        string.Format(new SQLFormatProvider(),
                            "INSERT OR REPLACE INTO GroupData (BlobData,_id) VALUES ('{0}','{1}');\n",
                            groupData.BlobData, groupData.Id));
                }
            }
        }
    }
}
