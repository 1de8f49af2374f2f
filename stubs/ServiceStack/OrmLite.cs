// Stand-in for ServiceStack v3's OrmLite (ServiceStack.OrmLite, ServiceStack.OrmLite.SqlServer), written
// from this project's callers: connection factories, a typed read, insert and update of one row per
// object (one table per class, complex properties stored as JSON text), and SQL literal formatting.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ServiceStack.Text;

namespace ServiceStack.OrmLite
{
    public interface IDbConnectionFactory
    {
        IDbConnection OpenDbConnection();
    }

    public interface IOrmLiteDialectProvider
    {
        IDbConnection CreateConnection(string connectionString);
    }

    public class OrmLiteConnectionFactory : IDbConnectionFactory
    {
        public OrmLiteConnectionFactory(string connectionString, IOrmLiteDialectProvider dialectProvider)
        {
            ConnectionString = connectionString;
            DialectProvider = dialectProvider;
        }

        public string ConnectionString { get; private set; }
        public IOrmLiteDialectProvider DialectProvider { get; private set; }

        public IDbConnection OpenDbConnection()
        {
            var connection = new OrmLiteConnection(DialectProvider.CreateConnection(ConnectionString));
            connection.Open();
            return connection;
        }
    }

    /// <summary>
    /// Wraps the dialect's own connection, which callers reach through DbConnection.
    /// </summary>
    public class OrmLiteConnection : IDbConnection
    {
        public OrmLiteConnection(IDbConnection dbConnection)
        {
            DbConnection = dbConnection;
        }

        public IDbConnection DbConnection { get; private set; }

        public string ConnectionString { get { return DbConnection.ConnectionString; } set { DbConnection.ConnectionString = value; } }
        public int ConnectionTimeout { get { return DbConnection.ConnectionTimeout; } }
        public string Database { get { return DbConnection.Database; } }
        public ConnectionState State { get { return DbConnection.State; } }
        public IDbTransaction BeginTransaction() { return DbConnection.BeginTransaction(); }
        public IDbTransaction BeginTransaction(IsolationLevel il) { return DbConnection.BeginTransaction(il); }
        public void ChangeDatabase(string databaseName) { DbConnection.ChangeDatabase(databaseName); }
        public void Close() { DbConnection.Close(); }
        public IDbCommand CreateCommand() { return DbConnection.CreateCommand(); }
        public void Open() { DbConnection.Open(); }
        public void Dispose() { DbConnection.Dispose(); }
    }

    public class SqlInValues
    {
        private readonly IEnumerable values;

        public SqlInValues(IEnumerable values)
        {
            this.values = values;
        }

        public string ToSqlInString()
        {
            var literals = values.Cast<object>().Select(OrmLiteExtensions.SqlValue).ToList();
            return literals.Count == 0 ? "NULL" : string.Join(",", literals);
        }
    }

    public static class OrmLiteExtensions
    {
        public static void Run(this IDbConnectionFactory factory, Action<IDbConnection> action)
        {
            using (var connection = factory.OpenDbConnection())
            {
                action(connection);
            }
        }

        /// <summary>
        /// Replaces {0}, {1}.. with SQL Server literals of the arguments.
        /// </summary>
        public static string SqlFormat(this string sql, params object[] args)
        {
            return string.Format(sql, args.Select(SqlValue).ToArray());
        }

        public static SqlInValues SqlInValues<T>(this IEnumerable<T> values)
        {
            return new SqlInValues(values);
        }

        public static string SqlValue(object value)
        {
            if (value == null || value == DBNull.Value) return "NULL";
            if (value is SqlInValues) return ((SqlInValues)value).ToSqlInString();
            if (value is string || value is Guid) return "'" + value.ToString().Replace("'", "''") + "'";
            if (value is DateTime) return "'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
            if (value is bool) return (bool)value ? "1" : "0";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The first row of T's table that the filter selects; {0}.. in the filter become parameters.
        /// </summary>
        public static T FirstOrDefault<T>(this IDbConnection connection, string filter, params object[] args) where T : new()
        {
            using (var cmd = Connection(connection).CreateCommand())
            {
                var names = args.Select((arg, i) => AddParameter(cmd, "@p" + i, arg)).ToArray();
                // The table is always named after the class, while OrmLite uses an [Alias] name
                // when one is given.
                cmd.CommandText = "SELECT * FROM [" + typeof(T).Name + "] WHERE " + string.Format(filter, names);
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read()) return default(T);
                    var item = new T();
                    foreach (var property in Properties(typeof(T)))
                    {
                        // A property with no column of its name makes this read throw, while
                        // OrmLite leaves that property unset.
                        var value = reader[property.Name];
                        if (value == DBNull.Value) continue;
                        property.SetValue(item, IsComplex(property.PropertyType)
                            ? JsonSerializer.DeserializeFromString((string)value, property.PropertyType)
                            : value);
                    }
                    return item;
                }
            }
        }

        public static void Insert<T>(this IDbConnection connection, T item)
        {
            // Every read-write public property is inserted, the key included, while OrmLite leaves
            // out an [AutoIncrement] column.
            var properties = Properties(typeof(T));
            Execute(connection, item, properties, "INSERT INTO [" + typeof(T).Name + "] (" +
                string.Join(",", properties.Select(p => "[" + p.Name + "]")) + ") VALUES (" +
                string.Join(",", properties.Select(p => "@" + p.Name)) + ")");
        }

        /// <summary>
        /// Updates the row whose key ([PrimaryKey], else Id, else the first property) matches the item's.
        /// </summary>
        public static void Update<T>(this IDbConnection connection, T item)
        {
            var properties = Properties(typeof(T));
            var key = properties.FirstOrDefault(p => p.IsDefined(typeof(DataAnnotations.PrimaryKeyAttribute), true))
                ?? properties.FirstOrDefault(p => p.Name == "Id") ?? properties[0];
            Execute(connection, item, properties, "UPDATE [" + typeof(T).Name + "] SET " +
                string.Join(",", properties.Where(p => p != key).Select(p => "[" + p.Name + "]=@" + p.Name)) +
                " WHERE [" + key.Name + "]=@" + key.Name);
        }

        private static void Execute(IDbConnection connection, object item, List<PropertyInfo> properties, string sql)
        {
            using (var cmd = Connection(connection).CreateCommand())
            {
                foreach (var property in properties)
                {
                    var value = property.GetValue(item);
                    // Complex values are written as JSON in this stub, while OrmLite writes them
                    // as JSV text by default, so such columns are not in the same format as
                    // OrmLite's.
                    AddParameter(cmd, "@" + property.Name, value != null && IsComplex(property.PropertyType)
                        ? JsonSerializer.SerializeToString(value, property.PropertyType) : value);
                }
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        private static IDbConnection Connection(IDbConnection connection)
        {
            var ormLite = connection as OrmLiteConnection;
            return ormLite != null ? ormLite.DbConnection : connection;
        }

        private static string AddParameter(IDbCommand cmd, string name, object value)
        {
            var parameter = cmd.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(parameter);
            return name;
        }

        private static List<PropertyInfo> Properties(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0).ToList();
        }

        private static bool IsComplex(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return !(type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid)
                || type == typeof(DateTime) || type == typeof(decimal));
        }
    }
}

namespace ServiceStack.DataAnnotations
{
    /// <summary>
    /// Marks the property that Update keys on.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
    }
}

namespace ServiceStack.OrmLite.SqlServer
{
    public class SqlServerOrmLiteDialectProvider : IOrmLiteDialectProvider
    {
        public static SqlServerOrmLiteDialectProvider Instance = new SqlServerOrmLiteDialectProvider();

        public IDbConnection CreateConnection(string connectionString)
        {
            return new SqlConnection(connectionString);
        }
    }
}
