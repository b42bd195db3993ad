/*
 * Reads the Version table of one shard with SQL that the caller supplies, mapping each returned
 * row onto VersionTableRow.
 */
using System.Collections.Generic;
using DataStorage.Schema;
using SQLite.Net;

namespace ZENVANIX.DataStorage_PCL
{
    public class VersionTableOps
    {
        private readonly SQLiteConnection _db;

        public VersionTableOps(SQLiteConnection db)
        {
            _db = db;
        }

        public List<VersionTableRow> Search(string sql, params object[] args)
        {
            return _db.Query<VersionTableRow>(sql, args);
        }
    }
}
