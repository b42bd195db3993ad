/*
 * Table operations for the Tags table, adding a read of the distinct tags of measurements within a
 * time range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataStorage.Schema;
using SQLite.Net;

namespace ZENVANIX.DataStorage_PCL
{
    public class TagTableOps : TableOps<TagsTableRow>
    {
        public TagTableOps(SQLiteConnection db, ISizeEnforce sizeEnforcer)
            : base(db, sizeEnforcer)
        {
        }

        /// <summary>
        /// Each tag once, of the measurements taken between the two times (ticks, both included).
        /// </summary>
        public List<string> ReadTagsInRange(long startTicks, long endTicks)
        {
            // The join is on this shard's connection, so only tags whose measurement is stored in
            // the same shard are found.
            var rows = Search("SELECT Tags.* FROM Tags JOIN Measurement ON Tags.MeasurementId = Measurement._id WHERE Measurement.DateTime >= @p0 AND Measurement.DateTime <= @p1", startTicks, endTicks);
            // Rows with null Tags are skipped, and empty entries are dropped, so "a||b|" gives a
            // and b; Distinct then merges all rows, so "a|b" and "b|c" give a, b, c.
            return rows.Where(r => r.Tags != null)
                .SelectMany(r => r.Tags.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                .Distinct()
                .ToList();
        }
    }
}
