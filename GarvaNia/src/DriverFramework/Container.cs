/*
 * Builds one driver container by creating all of its managers in the constructor, each given this
 * container so the managers can reach one another through it. The connection manager is stored in
 * the base class property and exposed here downcast, while the recording and database managers
 * exist only on this subclass.
 */
using VideoOS.Platform.DriverFramework;

namespace GarvaNia.DriverFramework
{
    public class Container : VideoOS.Platform.DriverFramework.Container
    {
        /// <summary>
        /// Uses as, so this yields null if the base property holds a connection manager of another
        /// type.
        /// </summary>
        public Managers.ConnectionManager ConnectionManager => base.ConnectionManager as Managers.ConnectionManager;
        public Managers.RecordingManager RecordingManager { get; set; }
        public Managers.DatabaseManager DatabaseManager { get; set; }
        public Container(VideoOS.Platform.DriverFramework.DriverDefinition definition)
            : base(definition)
        {
            ConfigurationManager = new Managers.ConfigurationManager(this);
            base.ConnectionManager = new Managers.ConnectionManager(this);
            StreamManager = new Managers.StreamManager(this);
            PlaybackManager = new Managers.PlaybackManager(this);
            PtzManager = new Managers.PtzManager(this);
            RecordingManager = new Managers.RecordingManager(this);
            // The database manager creates and migrates the database file during container
            // construction.
            DatabaseManager = new Managers.DatabaseManager(this);
        }
    }
}
