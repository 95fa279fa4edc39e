/*
 * Opens SQLite connections to one database file, each with foreign key enforcement turned on.
 */
using System.Data;
using RenveRen.Core.Interfaces;
using Microsoft.Data.Sqlite;

namespace RenveRen.Data.Database
{
    public class SqliteConnectionFactory : IDbConnectionFactory
    {
        private readonly string _connectionString;

        /// <summary>
        /// ReadWriteCreate creates the file if it is missing. Shared cache lets connections in this
        /// process share one page cache.
        /// </summary>
        public SqliteConnectionFactory(string databasePath)
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Shared
            };

            _connectionString = builder.ToString();
        }

        public IDbConnection CreateOpenConnection()
        {
            var connection = new SqliteConnection(_connectionString);
            connection.Open();

            using (var cmd = connection.CreateCommand())
            {
                // SQLite leaves foreign key enforcement off on each new connection by default, so
                // it is turned on every time.
                cmd.CommandText = "PRAGMA foreign_keys = ON;";
                cmd.ExecuteNonQuery();
            }

            return connection;
        }
    }
}
