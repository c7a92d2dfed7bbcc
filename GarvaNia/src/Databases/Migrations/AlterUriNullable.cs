/*
 * Makes recording_descriptors.uri nullable by rebuilding the table: a copy with the new column
 * rules is created, all rows are copied in, the old table is dropped and the copy is renamed to
 * replace it. Down does the same with uri set back to NOT NULL.
 */
using Serilog;
using SimpleMigrations;
using SimpleMigrations.DatabaseProvider;

namespace GarvaNia.Databases.Migrations {
    /// <summary>
    /// Version 2 places this after the version 1 migration that first creates the table.
    /// </summary>
    [Migration(2, "Alter Recording Descriptors Uri Nullable")]
    public class AlterUriNullable : Migration {
        protected override void Up() {
            Log.Debug("Setting uri to be nullable");
            // SELECT * copies by column position, so a column added to one definition but not the
            // other breaks the copy.
            Execute(@"CREATE TABLE IF NOT EXISTS recording_descriptors_2 (
                id INTEGER PRIMARY KEY,
                device_id INTEGER NOT NULL,
                start TEXT NOT NULL,
                stop TEXT NOT NULL,
                uri TEXT NULL,
                status INTEGER,
                device_user_id INTEGER,
                user_id INTEGER,
                user_reference TEXT,
                external_id INTEGER,
                user_name TEXT,
                email TEXT,
                created_at TEXT NOT NULL,
                updated_at TEXT
            );
            INSERT INTO recording_descriptors_2 SELECT * FROM recording_descriptors;
            DROP TABLE recording_descriptors;
            ALTER TABLE recording_descriptors_2 RENAME TO recording_descriptors;");
        }

        protected override void Down() {
            // Any row holding a null uri makes this insert fail under the restored NOT NULL rule.
            Execute(@"CREATE TABLE IF NOT EXISTS recording_descriptors_2 (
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
            );
            INSERT INTO recording_descriptors_2 SELECT * FROM recording_descriptors;
            DROP TABLE recording_descriptors;
            ALTER TABLE recording_descriptors_2 RENAME TO recording_descriptors;");
        }
    }
}
