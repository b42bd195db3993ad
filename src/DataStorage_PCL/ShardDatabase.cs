using SQLite.Net;

namespace ZENVANIX.DataStorage_PCL
{
    /// <summary>
    /// The connection of one shard, the same one its table operations use.
    /// </summary>
    public class ShardDatabase
    {
        public ShardDatabase(SQLiteConnection db)
        {
            Db = db;
        }

        public SQLiteConnection Db { get; private set; }
    }
}
