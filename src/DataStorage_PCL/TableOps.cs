using System;
using System.Collections.Generic;
using SQLite.Net;

namespace ZENVANIX.DataStorage_PCL
{
    /// <summary>
    /// The operations on one table of one shard, on that shard's connection.
    /// </summary>
    public class TableOps<T> where T : new()
    {
        protected readonly SQLiteConnection Db;
        private readonly ISizeEnforce _sizeEnforcer;

        public TableOps(SQLiteConnection db, ISizeEnforce sizeEnforcer)
        {
            Db = db;
            _sizeEnforcer = sizeEnforcer;
        }

        /// <summary>
        /// Runs any SQL; rows it returns are mapped onto T. No transaction of its own, so it may
        /// run inside one the caller opened.
        /// </summary>
        public List<T> Search(string sql, params object[] args)
        {
            return Db.Query<T>(sql, args);
        }

        /// <summary>
        /// Inserts the row (replacing one with its id); a row without an id gets a new one.
        /// </summary>
        public void Write(T row)
        {
            if (_sizeEnforcer != null)
            {
                _sizeEnforcer.EnforceSize();
            }
            Db.InsertOrReplace(row);
        }

        public void Update(T row)
        {
            Db.Update(row);
        }

        public void Delete(T row)
        {
            Db.Delete(row);
        }

        /// <summary>
        /// The first value the SQL returns as a number; 0 when there is none.
        /// </summary>
        public int GetCount(string sql)
        {
            return Convert.ToInt32(Db.ExecuteScalar(sql) ?? 0);
        }
    }
}
