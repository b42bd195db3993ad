// Part of the SQLite.Net ORM replacement written for this project: how a row class maps to a table.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SQLite.Net
{
    internal class TableMapping
    {
        private static readonly ConcurrentDictionary<Type, TableMapping> Mappings = new ConcurrentDictionary<Type, TableMapping>();

        private TableMapping(Type type)
        {
            var table = type.GetCustomAttribute<TableAttribute>();
            TableName = table != null ? table.Name : type.Name;
            Columns = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite)
                .Select(p => new TableColumn(p))
                .ToList();
            PrimaryKey = Columns.FirstOrDefault(c => c.IsPrimaryKey);
        }

        public string TableName { get; private set; }

        public List<TableColumn> Columns { get; private set; }

        public TableColumn PrimaryKey { get; private set; }

        public static TableMapping For(Type type)
        {
            return Mappings.GetOrAdd(type, t => new TableMapping(t));
        }

        public TableColumn Find(string columnName)
        {
            return Columns.FirstOrDefault(c => string.Equals(c.Name, columnName, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal class TableColumn
    {
        public TableColumn(PropertyInfo property)
        {
            var column = property.GetCustomAttribute<ColumnAttribute>();
            Property = property;
            Name = column != null ? column.Name : property.Name;
            IsPrimaryKey = property.IsDefined(typeof(PrimaryKeyAttribute));
            NotNull = property.IsDefined(typeof(NotNullAttribute));
        }

        public PropertyInfo Property { get; private set; }

        public string Name { get; private set; }

        public bool IsPrimaryKey { get; private set; }

        public bool NotNull { get; private set; }

        /// <summary>
        /// Guids are kept as text so that SQL comparing them with quoted ids matches. Anything
        /// without a column type goes through the blob serializer.
        /// </summary>
        public string SqlType
        {
            get
            {
                // Unlike the SQLite.Net library, which unwraps nullable types and gives DateTime,
                // enums and decimal their own column types, this stub declares a nullable number,
                // a DateTime, an enum or a decimal as BLOB, so such values go through the blob
                // serializer.
                var type = Property.PropertyType;
                if (type == typeof(string) || type == typeof(Guid)) return "TEXT";
                if (type == typeof(float) || type == typeof(double)) return "REAL";
                if (type.IsPrimitive) return "INTEGER";
                return "BLOB";
            }
        }

        public string Definition
        {
            get { return "\"" + Name + "\" " + SqlType + (IsPrimaryKey ? " PRIMARY KEY" : "") + (NotNull ? " NOT NULL" : ""); }
        }
    }
}
