/*
 * Migration 1 creates the recording_descriptors table, with uri starting as NOT NULL, and its Down
 * drops the table.
 */
using Serilog;
using SimpleMigrations;
using SimpleMigrations.DatabaseProvider;

namespace GarvaNia.Databases.Migrations {
    [Migration(1, "Create Recording Descriptors Table")]
    public class CreateRecordingDescriptors : Migration {
        protected override void Up() {
            Log.Debug("Creating table");
            // IF NOT EXISTS leaves an existing table and its rows untouched, so running Up against
            // a database that already has the table does nothing.
            Execute(@"CREATE TABLE IF NOT EXISTS recording_descriptors (
                id INTEGER PRIMARY KEY,
                device_id INTEGER NOT NULL,
                start TEXT NOT NULL,
                stop TEXT NOT NULL,
                uri TEXT NOT NULL,
                status INTEGER,
                device_user_id INTEGER,
                user_id INTEGER,
                user_reference TEXT,
                external_id INTEGER,
                user_name TEXT,
                email TEXT,
                created_at TEXT NOT NULL,
                updated_at TEXT
            );");
        }

        protected override void Down() {
            Log.Debug("Dropping table");
            // IF EXISTS keeps Down from failing when the table is already gone.
            Execute("DROP TABLE IF EXISTS recording_descriptors;");
        }
    }
}
