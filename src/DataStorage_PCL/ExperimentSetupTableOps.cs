using System.Collections.Generic;
using DataStorage.Schema;
using SQLite.Net;

namespace ZENVANIX.DataStorage_PCL
{
    public class ExperimentSetupTableOps : TableOps<ExperimentSetupTableRow>
    {
        public ExperimentSetupTableOps(SQLiteConnection db, ISizeEnforce sizeEnforcer)
            : base(db, sizeEnforcer)
        {
        }

        /// <summary>
        /// The first rows in the order they were written.
        /// </summary>
        public List<ExperimentSetupTableRow> Read(int count)
        {
            return Search("SELECT * FROM ExperimentSetup ORDER BY rowid LIMIT @p0", count);
        }
    }
}
