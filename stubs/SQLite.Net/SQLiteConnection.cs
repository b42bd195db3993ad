// Stand-in for the SQLite.Net ORM connection: replacement written for this project, handing on to
// Microsoft.Data.Sqlite.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using SQLite.Net.Interop;

namespace SQLite.Net
{
    /// <summary>
    /// One SQLite database with row classes mapped onto its tables. Statements take their values
    /// as parameters @p0, @p1, ... Calls are serialized, so several threads may share a connection.
    /// </summary>
    public class SQLiteConnection : IDisposable
    {
        private readonly SqliteConnection _connection;
        private readonly IBlobSerializer _serializer;
        private readonly object _lock = new object();
        private SqliteTransaction _transaction;

        public SQLiteConnection(ISQLitePlatform platform, string databasePath, IBlobSerializer serializer)
        {
            _connection = platform.OpenConnection(databasePath);
            _serializer = serializer;
        }

        public void CreateTable<T>()
        {
            var map = TableMapping.For(typeof(T));
            Execute("CREATE TABLE IF NOT EXISTS \"" + map.TableName + "\" (" + string.Join(", ", map.Columns.Select(c => c.Definition)) + ")");
        }

        /// <summary>
        /// Inserts the row, replacing one with the same primary key. An empty Guid key is given a
        /// new Guid first, so the caller can read the row's id afterwards.
        /// </summary>
        public int InsertOrReplace(object row)
        {
            var map = TableMapping.For(row.GetType());
            var key = map.PrimaryKey;
            if (key != null && key.Property.PropertyType == typeof(Guid) && (Guid)key.Property.GetValue(row) == Guid.Empty)
            {
                key.Property.SetValue(row, Guid.NewGuid());
            }
            var names = string.Join(", ", map.Columns.Select(c => "\"" + c.Name + "\""));
            var values = string.Join(", ", map.Columns.Select((c, i) => "@p" + i));
            return Execute("INSERT OR REPLACE INTO \"" + map.TableName + "\" (" + names + ") VALUES (" + values + ")",
                map.Columns.Select(c => c.Property.GetValue(row)).ToArray());
        }

        /// <summary>
        /// Writes every column of the row whose primary key matches.
        /// </summary>
        public int Update(object row)
        {
            var map = TableMapping.For(row.GetType());
            var columns = map.Columns.Where(c => !c.IsPrimaryKey).ToList();
            var sets = string.Join(", ", columns.Select((c, i) => "\"" + c.Name + "\" = @p" + i));
            var values = columns.Select(c => c.Property.GetValue(row)).Concat(new[] { map.PrimaryKey.Property.GetValue(row) }).ToArray();
            return Execute("UPDATE \"" + map.TableName + "\" SET " + sets + " WHERE \"" + map.PrimaryKey.Name + "\" = @p" + columns.Count, values);
        }

        public int Delete(object row)
        {
            var map = TableMapping.For(row.GetType());
            return Execute("DELETE FROM \"" + map.TableName + "\" WHERE \"" + map.PrimaryKey.Name + "\" = @p0", map.PrimaryKey.Property.GetValue(row));
        }

        /// <summary>
        /// Runs any SQL (several statements too) and gives the number of rows changed.
        /// </summary>
        public int Execute(string sql, params object[] args)
        {
            lock (_lock)
            {
                using (var command = CreateCommand(sql, args))
                {
                    return command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The first column of the first row, or null when there is no row or the value is NULL.
        /// </summary>
        public object ExecuteScalar(string sql, params object[] args)
        {
            lock (_lock)
            {
                using (var command = CreateCommand(sql, args))
                {
                    var value = command.ExecuteScalar();
                    return value is DBNull ? null : value;
                }
            }
        }

        /// <summary>
        /// Runs the SQL and maps each returned row onto a new T: columns match properties by name,
        /// ignoring case; when a name occurs twice the first column wins; columns without a
        /// property, and NULLs, leave the property as constructed. A statement that returns no
        /// rows (a DELETE, say) gives an empty list.
        /// </summary>
        public List<T> Query<T>(string sql, params object[] args) where T : new()
        {
            var map = TableMapping.For(typeof(T));
            var rows = new List<T>();
            lock (_lock)
            {
                using (var command = CreateCommand(sql, args))
                using (var reader = command.ExecuteReader())
                {
                    var columns = new TableColumn[reader.FieldCount];
                    var mapped = new HashSet<TableColumn>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var column = map.Find(reader.GetName(i));
                        if (column != null && mapped.Add(column))
                        {
                            columns[i] = column;
                        }
                    }
                    while (reader.Read())
                    {
                        var row = new T();
                        for (int i = 0; i < columns.Length; i++)
                        {
                            if (columns[i] != null && !reader.IsDBNull(i))
                            {
                                columns[i].Property.SetValue(row, FromDb(reader.GetValue(i), columns[i].Property.PropertyType));
                            }
                        }
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        public void BeginTransaction()
        {
            lock (_lock)
            {
                _transaction = _connection.BeginTransaction();
            }
        }

        public void Commit()
        {
            EndTransaction(true);
        }

        /// <summary>
        /// Does nothing when no transaction is open.
        /// </summary>
        public void Rollback()
        {
            EndTransaction(false);
        }

        public void Close()
        {
            lock (_lock)
            {
                if (_transaction != null)
                {
                    _transaction.Dispose();
                    _transaction = null;
                }
                _connection.Dispose();
            }
        }

        public void Dispose()
        {
            Close();
        }

        private void EndTransaction(bool commit)
        {
            lock (_lock)
            {
                if (_transaction == null) return;
                if (commit)
                {
                    _transaction.Commit();
                }
                else
                {
                    _transaction.Rollback();
                }
                _transaction.Dispose();
                _transaction = null;
            }
        }

        private SqliteCommand CreateCommand(string sql, object[] args)
        {
            var command = _connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = _transaction;
            for (int i = 0; i < args.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, ToDb(args[i]));
            }
            return command;
        }

        private static bool HasColumnType(Type type)
        {
            return type.IsPrimitive || type == typeof(string) || type == typeof(Guid);
        }

        private object ToDb(object value)
        {
            if (value == null) return DBNull.Value;
            if (value is Guid) return value.ToString();
            if (HasColumnType(value.GetType())) return value;
            return typeof(IBlobSerializer).GetMethod("Serialize").MakeGenericMethod(value.GetType()).Invoke(_serializer, new[] { value });
        }

        /// <summary>
        /// A serialized value may also come back as TEXT (a replayed script writes it so). Text in
        /// a numeric property is what SQLite could not read as a number, so it is read in the
        /// current culture, the one the script was written in.
        /// </summary>
        private object FromDb(object value, Type type)
        {
            if (type == typeof(string)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (type == typeof(Guid))
            {
                var text = Convert.ToString(value, CultureInfo.InvariantCulture);
                return text.Length == 0 ? Guid.Empty : Guid.Parse(text);
            }
            if (!HasColumnType(type))
            {
                var data = value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                return _serializer.CanDeserialize(type) ? _serializer.Deserialize(data, type) : null;
            }
            return Convert.ChangeType(value, type, value is string ? CultureInfo.CurrentCulture : CultureInfo.InvariantCulture);
        }
    }
}
