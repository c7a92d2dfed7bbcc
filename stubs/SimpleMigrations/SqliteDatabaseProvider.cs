// Part of the replacement for the SimpleMigrations library: keeps the applied version in a
// table of the SQLite database.
using System;
using System.Data.Common;

namespace SimpleMigrations.DatabaseProvider
{
    public class SqliteDatabaseProvider
    {
        public SqliteDatabaseProvider(DbConnection connection)
        {
            Connection = connection;
        }

        public DbConnection Connection { get; }

        private DbCommand Command(DbTransaction transaction, string sql)
        {
            var command = Connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            return command;
        }

        /// <summary>
        /// The highest version recorded, 0 for a database that has none.
        /// </summary>
        public long EnsureCreatedAndGetCurrentVersion(DbTransaction transaction)
        {
            using (var create = Command(transaction, "CREATE TABLE IF NOT EXISTS VersionInfo (Version INTEGER NOT NULL, AppliedOn TEXT NOT NULL, Description TEXT)"))
            {
                create.ExecuteNonQuery();
            }

            using (var select = Command(transaction, "SELECT MAX(Version) FROM VersionInfo"))
            {
                var version = select.ExecuteScalar();
                return version is DBNull ? 0 : Convert.ToInt64(version);
            }
        }

        public void UpdateVersion(DbTransaction transaction, long version, string description)
        {
            using (var insert = Command(transaction, "INSERT INTO VersionInfo (Version, AppliedOn, Description) VALUES (@version, @appliedOn, @description)"))
            {
                AddParameter(insert, "@version", version);
                AddParameter(insert, "@appliedOn", DateTime.UtcNow.ToString("O"));
                AddParameter(insert, "@description", description);
                insert.ExecuteNonQuery();
            }
        }

        private static void AddParameter(DbCommand command, string name, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }
    }
}
