/*
 * Table operations for the GroupData table, taken unchanged from TableOps.
 */
using DataStorage.Schema;
using SQLite.Net;

namespace ZENVANIX.DataStorage_PCL
{
    public class GroupDataTableOps : TableOps<GroupDataTableRow>
    {
        public GroupDataTableOps(SQLiteConnection db, ISizeEnforce sizeEnforcer)
            : base(db, sizeEnforcer)
        {
        }
    }
}
