// Stand-in for the SQLite.Net ORM's desktop platform: replacement written for this project.
// Microsoft.Data.Sqlite brings its own native SQLite, so this works on any desktop OS.
using Microsoft.Data.Sqlite;
using SQLite.Net.Interop;

namespace SQLite.Net.Platform.Win32
{
    public class SQLitePlatformWin32 : ISQLitePlatform
    {
        /// <summary>
        /// Creates the file when missing. Pooling is off so that closing really releases the file.
        /// </summary>
        public SqliteConnection OpenConnection(string databasePath)
        {
            var builder = new SqliteConnectionStringBuilder { DataSource = databasePath, Pooling = false };
            var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            return connection;
        }
    }
}
