// Plain stand-in for the recording server's driver framework: the manager base classes a driver
// fills in, with the public calls the host makes on them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security;
using VideoOS.Platform.DriverFramework.Data;
using VideoOS.Platform.DriverFramework.Data.Ptz;
using VideoOS.Platform.DriverFramework.Data.Settings;
using VideoOS.Platform.DriverFramework.Definitions;

namespace VideoOS.Platform.DriverFramework.Managers
{
    public abstract class ConfigurationManager
    {
        protected ConfigurationManager(Container container)
        {
            Container = container;
        }

        public Container Container { get; }

        protected abstract ProductInformation FetchProductInformation();
        protected abstract IDictionary<string, string> BuildHardwareSettings();
        protected abstract ICollection<ISetupField> BuildFields();
        protected abstract ICollection<EventDefinition> BuildHardwareEvents();
        protected abstract ICollection<DeviceDefinitionBase> BuildDevices();

        public ProductInformation GetProductInformation() => FetchProductInformation();
        public IDictionary<string, string> GetHardwareSettings() => BuildHardwareSettings();
        public ICollection<ISetupField> GetFields() => BuildFields();
        public ICollection<EventDefinition> GetHardwareEvents() => BuildHardwareEvents();
        public ICollection<DeviceDefinitionBase> GetDevices() => BuildDevices();
    }

    public abstract class ConnectionManager
    {
        protected ConnectionManager(Container container)
        {
            Container = container;
        }

        public Container Container { get; }

        public abstract void Connect(Uri uri, string userName, SecureString password, ICollection<HardwareSetting> hardwareSettings);
        public abstract void Close();
        public abstract bool IsConnected { get; }
    }

    public abstract class BaseStreamSession
    {
        public abstract bool GetLiveFrame(TimeSpan timeout, out BaseDataHeader header, out byte[] data);
        public abstract void Close();
    }

    /// <summary>
    /// Keeps the live sessions the host opened, by id.
    /// </summary>
    public abstract class SessionEnabledStreamManager
    {
        private readonly ConcurrentDictionary<Guid, BaseStreamSession> _sessions = new ConcurrentDictionary<Guid, BaseStreamSession>();

        protected SessionEnabledStreamManager(Container container)
        {
            Container = container;
        }

        public Container Container { get; }

        protected abstract BaseStreamSession CreateSession(string deviceId, Guid streamId, Guid sessionId);

        public Guid OpenSession(string deviceId, Guid streamId)
        {
            var sessionId = Guid.NewGuid();
            _sessions[sessionId] = CreateSession(deviceId, streamId, sessionId);
            return sessionId;
        }

        public void CloseSession(Guid sessionId)
        {
            if (_sessions.TryRemove(sessionId, out var session))
            {
                session.Close();
            }
        }

        /// <summary>
        /// The session's next frame, or a result without a frame when none came in time. An
        /// unknown session id throws.
        /// </summary>
        public virtual GetLiveFrameResult GetLiveFrame(Guid sessionId, TimeSpan timeout)
        {
            if (_sessions[sessionId].GetLiveFrame(timeout, out var header, out var data))
            {
                return new GetLiveFrameResult(header, data);
            }
            return GetLiveFrameResult.ErrorResult(StreamLiveStatus.NoNewData);
        }
    }

    public abstract class PlaybackManager
    {
        protected PlaybackManager(Container container)
        {
            Container = container;
        }

        public Container Container { get; }

        public int MaxParallelDevices { get; protected set; }

        public abstract Guid Create(string deviceId);
        public abstract void Destroy(Guid playbackId);
        public abstract ICollection<SequenceEntry> GetSequences(Guid playbackId, SequenceType sequenceType, DateTime dateTime, TimeSpan maxTimeBefore, int maxCountBefore, TimeSpan maxTimeAfter, int maxCountAfter);
        public abstract bool MoveTo(Guid playbackId, DateTime dateTime, MoveCriteria moveCriteria);
        public abstract bool Navigate(Guid playbackId, NavigateCriteria navigateCriteria);
        public abstract PlaybackReadResponse ReadData(Guid playbackId);
    }

    public abstract class PtzManager
    {
        protected PtzManager(Container container)
        {
            Container = container;
        }

        public Container Container { get; }

        public abstract ICollection<string> GetPresets(string deviceId);
        public abstract void ActivatePreset(string deviceId, string presetId);
        public abstract void AddPreset(string deviceId, string presetId);
        public abstract void UpdatePreset(string deviceId, string presetId);
        public abstract void DeletePreset(string deviceId, string presetId);
        public abstract void MoveStart(string deviceId, PtzMoveStartData ptzargs);
        public abstract void MoveStop(string deviceId);
        public abstract void MoveAbsolute(string deviceId, PtzMoveAbsoluteData ptzargs);
        public abstract void MoveRelative(string deviceId, string direction);
        public abstract void MoveHome(string deviceId);
        public abstract void CenterAndZoomToRectangle(string deviceId, PtzRectangleData data);
        public abstract void CenterOnPositionInView(string deviceId, PtzCenterData data);
        public abstract PtzGetAbsoluteData GetAbsolutePosition(string deviceId);
        public abstract void LensCommand(string deviceId, string command);
    }
}
