/*
 * Thin Dapper wrapper over SQLite. Every call opens and disposes its own connection from the
 * static connection string. QueryFirst returns the type's default when no row matches, which the
 * data access classes rely on for null and 0 answers. UserDataAccess sits on top to find or create
 * user rows.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Dorrevio.Net.DataAccess
{
    public static class Database
    {
        /// <summary>
        /// Must be set before any other call; Program sets it at startup.
        /// </summary>
        public static string ConnectionString { get; set; }

        public static void CreateSchema()
        {
            // Runs at every start, against a database that may already hold the schema. A missing
            // resource gives a null stream, and StreamReader throws.
            using var reader = new StreamReader(typeof(Database).Assembly.GetManifestResourceStream("schema.sql"));
            Execute(reader.ReadToEnd());
        }

        public static List<T> Query<T>(string sql, object param = null)
        {
            using var connection = new SqliteConnection(ConnectionString);
            // ToList reads every row before the connection is disposed.
            return connection.Query<T>(sql, param).ToList();
        }

        public static T QueryFirst<T>(string sql, object param = null)
        {
            using var connection = new SqliteConnection(ConnectionString);
            // No row gives null for reference and nullable types, 0 for int and false for bool.
            return connection.QueryFirstOrDefault<T>(sql, param);
        }

        public static int Execute(string sql, object param = null)
        {
            using var connection = new SqliteConnection(ConnectionString);
            // Returns the affected row count. An enumerable param runs the statement once per
            // item, and the counts are summed.
            return connection.Execute(sql, param);
        }
    }

    public static class UserDataAccess
    {
        /// <summary>
        /// The id of the user's row, 0 when the user has none.
        /// </summary>
        public static int GetUserId(string username)
        {
            return Database.QueryFirst<int>("SELECT ID FROM User WHERE Username = @username", new { username });
        }

        public static int GetOrInsertUser(string username, string account)
        {
            // When the insert conflicts, the existing row is kept, its Account unchanged, and its
            // id is returned.
            Database.Execute("INSERT OR IGNORE INTO User (Username, Account) VALUES (@username, @account)", new { username, account });
            return GetUserId(username);
        }
    }
}
