using System.Collections.Generic;
using DataStorage.Schema;
using SQLite.Net;

namespace ZENVANIX.DataStorage_PCL
{
    /// <summary>
    /// The Groups table, and the dyes and proteins kept in it.
    /// </summary>
    public class GroupsTableOps : TableOps<GroupsTableRow>
    {
        public GroupsTableOps(SQLiteConnection db, ISizeEnforce sizeEnforcer)
            : base(db, sizeEnforcer)
        {
        }

        /// <summary>
        /// The stored dyes in the order they were added.
        /// </summary>
        public List<GroupJoined> GetDyes()
        {
            return GetJoined("DYE/");
        }

        /// <summary>
        /// The stored proteins in the order they were added.
        /// </summary>
        public List<GroupJoined> GetProteins()
        {
            return GetJoined("PROTEIN/");
        }

        private List<GroupJoined> GetJoined(string keyPrefix)
        {
            return Db.Query<GroupJoined>("SELECT GroupData.BlobData, Groups.GroupDataId FROM Groups JOIN GroupData ON GroupData._id = Groups.GroupDataId WHERE Groups.GroupKey LIKE @p0 ORDER BY Groups.rowid", keyPrefix + "%");
        }
    }
}
