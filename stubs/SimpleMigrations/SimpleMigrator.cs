// Part of the replacement for the SimpleMigrations library: finds the migrations of an assembly
// and applies the pending ones.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SimpleMigrations.DatabaseProvider;

namespace SimpleMigrations
{
    public class SimpleMigrator
    {
        private readonly Assembly _migrationsAssembly;
        private readonly SqliteDatabaseProvider _databaseProvider;
        private List<(MigrationAttribute Attribute, Type Type)> _migrations;

        /// <param name="logger">Not used: the driver passes none.</param>
        public SimpleMigrator(Assembly migrationsAssembly, SqliteDatabaseProvider databaseProvider, object logger)
        {
            _migrationsAssembly = migrationsAssembly;
            _databaseProvider = databaseProvider;
        }

        /// <summary>
        /// Finds the Migration classes of the assembly, in version order.
        /// </summary>
        public void Load()
        {
            _migrations = _migrationsAssembly.GetTypes()
                .Where(type => typeof(Migration).IsAssignableFrom(type) && !type.IsAbstract)
                .Select(type => (Attribute: type.GetCustomAttribute<MigrationAttribute>(), Type: type))
                .Where(migration => migration.Attribute != null)
                .OrderBy(migration => migration.Attribute.Version)
                .ToList();
        }

        /// <summary>
        /// Runs every migration above the recorded version and records each one, all in one
        /// transaction, so two migrators on the same database cannot both apply a migration.
        /// </summary>
        public void MigrateToLatest()
        {
            if (_migrations is null)
            {
                throw new InvalidOperationException("Load must be called first");
            }

            var connection = _databaseProvider.Connection;
            using (var transaction = connection.BeginTransaction())
            {
                long current = _databaseProvider.EnsureCreatedAndGetCurrentVersion(transaction);
                foreach (var (attribute, type) in _migrations.Where(migration => migration.Attribute.Version > current))
                {
                    var migration = (Migration)Activator.CreateInstance(type);
                    migration.Connection = connection;
                    migration.Transaction = transaction;
                    migration.Up();
                    _databaseProvider.UpdateVersion(transaction, attribute.Version, attribute.Description);
                }
                transaction.Commit();
            }
        }
    }
}
