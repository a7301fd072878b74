using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Dorrevio.Net.DataAccess
{
    /// <summary>
    /// The SQLite database named by the connection string setting.
    /// </summary>
    public static class Database
    {
        public static string ConnectionString { get; set; }

        public static void CreateSchema()
        {
            using var reader = new StreamReader(typeof(Database).Assembly.GetManifestResourceStream("schema.sql"));
            Execute(reader.ReadToEnd());
        }

        public static List<T> Query<T>(string sql, object param = null)
        {
            using var connection = new SqliteConnection(ConnectionString);
            return connection.Query<T>(sql, param).ToList();
        }

        public static T QueryFirst<T>(string sql, object param = null)
        {
            using var connection = new SqliteConnection(ConnectionString);
            return connection.QueryFirstOrDefault<T>(sql, param);
        }

        public static int Execute(string sql, object param = null)
        {
            using var connection = new SqliteConnection(ConnectionString);
            return connection.Execute(sql, param);
        }
    }
}
