// Stand-in for the SQLite.Net ORM's platform contract: replacement written for this project.
using Microsoft.Data.Sqlite;

namespace SQLite.Net.Interop
{
    /// <summary>
    /// Opens the native SQLite connection that an ORM connection works on.
    /// </summary>
    public interface ISQLitePlatform
    {
        SqliteConnection OpenConnection(string databasePath);
    }
}
