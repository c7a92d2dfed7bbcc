/*
 * Keeps recording descriptors in a local SQLite file. The constructor makes sure the folder and
 * file exist, then applies the migrations embedded in this assembly, so the tables exist before
 * any query runs. Every insert or select opens its own connection through CreateConnection and
 * disposes it before returning. Inserts run inside a transaction, and SelectRecordings rebuilds
 * Recording objects for one device, newest first.
 */
using Serilog;
using SimpleMigrations;
using SimpleMigrations.DatabaseProvider;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace GarvaNia.DriverFramework.Managers
{
    public class DatabaseManager
    {
        public Container Container { get; }

        /// <summary>
        /// Folder and file name are fixed in the constructor, and every connection and file check
        /// combines these two values into one path.
        /// </summary>
        private readonly string m_dbLocation;
        private readonly string m_dbFileName;

        public DatabaseManager(Container container)
        {
            this.Container = container;
            // For example, this resolves to the user's LocalApplicationData folder followed by
            // Milestone\Dallabex, so the database is stored per Windows user account.
            this.m_dbLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Milestone\\Dallabex");
            this.m_dbFileName = "driver.db";
            // Runs before MigrateDatabase so the directory and file exist when the migrator opens
            // its connection.
            this.CreateDatabaseFile();
            try
            {
                // Migration finishes before the constructor returns, so the first query sees the
                // newest tables; a failed migration is logged.
                this.MigrateDatabase();
            }
            catch (Exception ex)
            {
                // Only the message is logged and the constructor still returns, so later queries
                // can fail if the needed tables were not created.
                Log.Error("Failed to migrate database " + ex.Message);
            }
        }

        /// <summary>
        /// Inserts all recordings in one transaction. If any insert throws, the transaction is
        /// disposed without Commit, so none of the rows are kept and the exception propagates. An
        /// empty sequence commits an empty transaction. The method returns true whenever it returns
        /// at all.
        /// </summary>
        public bool InsertRecordings(IEnumerable<PlaybackSessions.Recording> recordings)
        {
            using (var conn = this.CreateConnection())
            {
                using (var tr = conn.BeginTransaction())
                {
                    foreach (var recording in recordings)
                    {
                        // A new command is created for each recording so that parameters from the
                        // previous row are not carried over.
                        using (var cmd = conn.CreateCommand()) 
                        { 
                            cmd.CommandText = @"INSERT INTO recording_descriptors (id, device_id, start, stop, uri, status, device_user_id, user_id, user_reference, external_id, user_name, email, created_at, updated_at)
                          VALUES (@id, @device_id, @start, @stop, @uri, @status, @device_user_id, @user_id, @user_reference, @external_id, @user_name, @email, @created_at, @updated_at)";
                            // SelectRecordings reads start, stop and created_at back as strings
                            // and passes them to DateTimeOffset.Parse, so the values bound here
                            // must round-trip in that form.
                            cmd.Parameters.Add(new SQLiteParameter("@id", recording.RecordingDescriptor.Id));
                            cmd.Parameters.Add(new SQLiteParameter("@device_id", recording.RecordingDescriptor.DeviceId));
                            cmd.Parameters.Add(new SQLiteParameter("@start", recording.RecordingDescriptor.Start));
                            cmd.Parameters.Add(new SQLiteParameter("@stop", recording.RecordingDescriptor.Stop));
                            cmd.Parameters.Add(new SQLiteParameter("@uri", recording.RecordingDescriptor.Uri));
                            cmd.Parameters.Add(new SQLiteParameter("@status", recording.RecordingDescriptor.Status));
                            cmd.Parameters.Add(new SQLiteParameter("@device_user_id", recording.RecordingDescriptor.DeviceUserId));
                            cmd.Parameters.Add(new SQLiteParameter("@user_id", recording.RecordingDescriptor.UserId));
                            cmd.Parameters.Add(new SQLiteParameter("@user_reference", recording.RecordingDescriptor.UserReference));
                            cmd.Parameters.Add(new SQLiteParameter("@external_id", recording.RecordingDescriptor.ExternalId));
                            cmd.Parameters.Add(new SQLiteParameter("@user_name", recording.RecordingDescriptor.UserName));
                            cmd.Parameters.Add(new SQLiteParameter("@email", recording.RecordingDescriptor.Email));
                            cmd.Parameters.Add(new SQLiteParameter("@created_at", recording.RecordingDescriptor.CreatedAt));
                            cmd.Parameters.Add(new SQLiteParameter("@updated_at", recording.RecordingDescriptor.UpdatedAt));
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // Commit comes after the loop, so the whole batch is kept or none of it is.
                    tr.Commit();
                }
            }
            return true;
        }
        /// <summary>
        /// Same insert as InsertRecordings, but for a single row in its own transaction. A
        /// duplicate id or other SQLite error throws before Commit is reached.
        /// </summary>
        public bool InsertRecording(PlaybackSessions.Recording recording)
        {
            using (var conn = this.CreateConnection())
            {
                using (var tr = conn.BeginTransaction())
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = @"INSERT INTO recording_descriptors (id, device_id, start, stop, uri, status, device_user_id, user_id, user_reference, external_id, user_name, email, created_at, updated_at)
                      VALUES (@id, @device_id, @start, @stop, @uri, @status, @device_user_id, @user_id, @user_reference, @external_id, @user_name, @email, @created_at, @updated_at)";
                        cmd.Parameters.Add(new SQLiteParameter("@id", recording.RecordingDescriptor.Id));
                        cmd.Parameters.Add(new SQLiteParameter("@device_id", recording.RecordingDescriptor.DeviceId));
                        cmd.Parameters.Add(new SQLiteParameter("@start", recording.RecordingDescriptor.Start));
                        cmd.Parameters.Add(new SQLiteParameter("@stop", recording.RecordingDescriptor.Stop));
                        cmd.Parameters.Add(new SQLiteParameter("@uri", recording.RecordingDescriptor.Uri));
                        cmd.Parameters.Add(new SQLiteParameter("@status", recording.RecordingDescriptor.Status));
                        cmd.Parameters.Add(new SQLiteParameter("@device_user_id", recording.RecordingDescriptor.DeviceUserId));
                        cmd.Parameters.Add(new SQLiteParameter("@user_id", recording.RecordingDescriptor.UserId));
                        cmd.Parameters.Add(new SQLiteParameter("@user_reference", recording.RecordingDescriptor.UserReference));
                        cmd.Parameters.Add(new SQLiteParameter("@external_id", recording.RecordingDescriptor.ExternalId));
                        cmd.Parameters.Add(new SQLiteParameter("@user_name", recording.RecordingDescriptor.UserName));
                        cmd.Parameters.Add(new SQLiteParameter("@email", recording.RecordingDescriptor.Email));
                        cmd.Parameters.Add(new SQLiteParameter("@created_at", recording.RecordingDescriptor.CreatedAt));
                        cmd.Parameters.Add(new SQLiteParameter("@updated_at", recording.RecordingDescriptor.UpdatedAt));
                        cmd.ExecuteNonQuery();
                        tr.Commit();
                    }
                }
            }
            return true;
        }

       
        /// <summary>
        /// Returns every stored recording whose device_id equals device.Id, ordered by start time
        /// descending, or an empty list if none match. The whole result is built into a list before
        /// the connection closes, so callers can enumerate it after this method returns.
        /// </summary>
        public IEnumerable<PlaybackSessions.Recording> SelectRecordings(Api.Models.Device device)
        {
            var recordings = new List<PlaybackSessions.Recording>();
            using (var conn = this.CreateConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"SELECT rd.id, rd.device_id, rd.start, rd.stop, rd.uri, rd.status, rd.device_user_id, 
                             rd.user_id, rd.user_reference, rd.external_id, rd.user_name, rd.email,
                             created_at, rd.updated_at
                      FROM recording_descriptors AS rd
                      WHERE rd.device_id=@device_id
                      ORDER BY rd.start DESC";
                    // device.Id is bound as a parameter and the reader reads columns by position.
                    // The reader indices 0 to 13 below must keep the SELECT column order.
                    cmd.Parameters.Add(new SQLiteParameter("@device_id", device.Id));
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // Nullable text columns become empty strings, a null status stays null
                            // and a null updated_at stays null. user_id is read as an integer and
                            // turned into text, so a stored 42 becomes "42". The id and device_id
                            // values are read as Int32 and cast to uint.
                            var recordingDescriptor = new Api.Models.RecordingDescriptor
                            {
                                Id = (uint)r.GetInt32(0),
                                DeviceId = (uint)r.GetInt32(1),
                                Start = DateTimeOffset.Parse(r.GetString(2)),
                                Stop = DateTimeOffset.Parse(r.GetString(3)),
                                Uri = r.IsDBNull(4) ? string.Empty : r.GetString(4),
                                Status = r.IsDBNull(5) ? (Api.Models.FFStatus?)null : (Api.Models.FFStatus?)r.GetInt32(5),
                                DeviceUserId = r.IsDBNull(6) ? string.Empty : r.GetString(6),
                                UserId = r.IsDBNull(7) ? string.Empty : r.GetInt32(7).ToString(),
                                UserReference = r.IsDBNull(8) ? string.Empty : r.GetString(8),
                                ExternalId = r.IsDBNull(9) ? string.Empty : r.GetString(9),
                                UserName = r.IsDBNull(10) ? string.Empty : r.GetString(10),
                                Email = r.IsDBNull(11) ? string.Empty : r.GetString(11),
                                CreatedAt = DateTimeOffset.Parse(r.GetString(12)),
                                UpdatedAt = r.IsDBNull(13) ? (DateTimeOffset?)null : DateTimeOffset.Parse(r.GetString(13))
                            };
                            recordings.Add(new PlaybackSessions.Recording(recordingDescriptor));
                        }
                    }
                }
            }
            return recordings;
        }
        /// <summary>
        /// Only acts when the file is missing, so an existing database is left untouched. It
        /// creates the folder first if needed, then an empty SQLite file.
        /// </summary>
        void CreateDatabaseFile()
        {
            Log.Debug("Initializing database: " + Path.Combine(this.m_dbLocation, this.m_dbFileName));
            if (!File.Exists(Path.Combine(this.m_dbLocation, this.m_dbFileName)))
            {
                Log.Error("\t Database file doesn't exist!");
                if (!Directory.Exists(this.m_dbLocation))
                {
                    Log.Debug("\t Preparing database location...");
                    Directory.CreateDirectory(this.m_dbLocation);
                }

                Log.Information("\t Creating database file...");
                SQLiteConnection.CreateFile(Path.Combine(this.m_dbLocation, this.m_dbFileName));
            }
        }

        /// <summary>
        /// Loads the migration classes found in this assembly and applies any that are newer than
        /// the version recorded in the database. Running it on an up-to-date file changes nothing.
        /// </summary>
        void MigrateDatabase()
        {
            using (var conn = this.CreateConnection())
            {
                var sqlFileAssembly = typeof(DatabaseManager).Assembly;
                var databaseProvider = new SqliteDatabaseProvider(conn);
                var migrator = new SimpleMigrator(sqlFileAssembly, databaseProvider, null);

                migrator.Load();
                migrator.MigrateToLatest();
            }
        }
        /// <summary>
        /// Returns an already opened connection that the caller owns and must dispose. Each call
        /// opens a new connection, so no connection is kept on this object between calls.
        /// </summary>
        SQLiteConnection CreateConnection()
        {
            var connBuilder = new SQLiteConnectionStringBuilder
            {
                DataSource = Path.Combine(this.m_dbLocation, this.m_dbFileName),
                Version = 3
            };

            var conn = new SQLiteConnection(connBuilder.ConnectionString);
            conn.Open();
            return conn;
        }
    }
}
