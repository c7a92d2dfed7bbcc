// Plain stand-in for the recording server's driver framework: the driver definition and the
// container, with the public calls through which a host drives a driver.
using System;
using System.Collections.Generic;
using System.Security;
using VideoOS.Platform.DriverFramework.Data.Settings;
using VideoOS.Platform.DriverFramework.Definitions;
using VideoOS.Platform.DriverFramework.Managers;

namespace VideoOS.Platform.DriverFramework
{
    public abstract class DriverDefinition
    {
        private DriverInfo _driverInfo;

        public DriverInfo DriverInfo => _driverInfo ??= CreateDriverInfo();

        protected abstract DriverInfo CreateDriverInfo();

        protected abstract Container CreateContainer(Uri uri, string userName, SecureString password, ICollection<HardwareSetting> hardwareSettings);

        /// <summary>
        /// What the host calls for each hardware it adds.
        /// </summary>
        public Container GetContainer(Uri uri, string userName, SecureString password, ICollection<HardwareSetting> hardwareSettings)
            => CreateContainer(uri, userName, password, hardwareSettings);
    }

    public class Container
    {
        public Container(DriverDefinition definition)
        {
            Definition = definition;
        }

        public DriverDefinition Definition { get; }
        public ConfigurationManager ConfigurationManager { get; set; }
        public ConnectionManager ConnectionManager { get; set; }
        public SessionEnabledStreamManager StreamManager { get; set; }
        public PlaybackManager PlaybackManager { get; set; }
        public PtzManager PtzManager { get; set; }
    }
}
