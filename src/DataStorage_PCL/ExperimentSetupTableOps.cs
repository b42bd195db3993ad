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
        /// The first general rows (no AppType), in the order they were written: the callers read the general
        /// settings here, also when device rows were written before them.
        /// </summary>
        public List<ExperimentSetupTableRow> Read(int count)
        {
            return Search("SELECT * FROM ExperimentSetup WHERE AppType IS NULL ORDER BY rowid LIMIT @p0", count);
        }
    }
}
