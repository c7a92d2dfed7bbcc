// Small working replacement for the SimpleMigrations library, which no registry here serves:
// migrations are classes marked with [Migration], applied in version order.
using System;
using System.Data.Common;

namespace SimpleMigrations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MigrationAttribute : Attribute
    {
        public MigrationAttribute(long version, string description)
        {
            Version = version;
            Description = description;
        }

        public long Version { get; }
        public string Description { get; }
    }

    public abstract class Migration
    {
        internal DbConnection Connection;
        internal DbTransaction Transaction;

        protected internal abstract void Up();
        protected internal abstract void Down();

        /// <summary>
        /// Runs the SQL on the migrator's connection, inside its transaction.
        /// </summary>
        protected void Execute(string sql)
        {
            using (var command = Connection.CreateCommand())
            {
                command.Transaction = Transaction;
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }
    }
}
