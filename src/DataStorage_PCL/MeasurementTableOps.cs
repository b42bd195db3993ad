/*
 * Table operations for the Measurement table, adding a read in storage order and a rename of an
 * experiment.
 */
using System.Collections.Generic;
using DataStorage.Schema;
using SQLite.Net;

namespace ZENVANIX.DataStorage_PCL
{
    public class MeasurementTableOps : TableOps<MeasurementTableRow>
    {
        public MeasurementTableOps(SQLiteConnection db, ISizeEnforce sizeEnforcer)
            : base(db, sizeEnforcer)
        {
        }

        /// <summary>
        /// The first rows in the order stored; a negative limit gives all.
        /// </summary>
        public List<MeasurementTableRow> Read(int limit)
        {
            // SQLite treats a negative LIMIT as no limit, so Read(-1) returns every row.
            return Search("SELECT * FROM Measurement ORDER BY rowid LIMIT @p0", limit);
        }

        public void UpdateExperimentName(string experimentId, string newName)
        {
            // Renames every row of the experiment. Unlike Write, this does not call the size
            // enforcer.
            Db.Execute("UPDATE Measurement SET ExperimentName = @p0 WHERE ExperimentId = @p1", newName, experimentId);
        }
    }
}
