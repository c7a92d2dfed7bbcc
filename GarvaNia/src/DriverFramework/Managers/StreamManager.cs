using System;
using GarvaNia.Util.Extensions;
using Serilog;
using VideoOS.Platform.DriverFramework.Data;
using VideoOS.Platform.DriverFramework.Managers;

namespace GarvaNia.DriverFramework.Managers {

    /// <summary>
    /// Plugin for handling live video & other data streams from a device
    /// based on SessionEnabledStreamManager
    ///
    /// SessionEnabledStreamManager is a StreamManager that supports sessions
    /// </summary>
    public class StreamManager : SessionEnabledStreamManager {
        
        
        #region Properties

        private Container Container => base.Container as Container;

        #endregion

        #region Constructor

        public StreamManager(Container container) : base(container) { }
        #endregion
        
        #region Public Methods

        /// <summary>
        /// By overriding GetLiveFrame instead of GetNextFrame, no calls to ReleaseFrame are required.
        /// Instead of returning null or some status, an exception could also be thrown. The framework
        /// will catch all exceptions and return a GetLiveFrameResult.Error.
        /// </summary>
        /// <param name="sessionId">Guid of session to read from</param>
        /// <param name="timeout">Timeout for reading frame. Recommended Delay for this timespan</param>
        /// <returns>GetLiveFrameResult containing new frame or status</returns>
        public override GetLiveFrameResult GetLiveFrame(Guid sessionId, TimeSpan timeout) {
            // Catching here keeps a failing session from escaping the override and turns it into
            // an error status for the framework.
            try {
                return base.GetLiveFrame(sessionId, timeout);
            } catch (Exception e) {
                Log.Error(e, "Unable to obtain a live frame");

                // The caller receives an error status instead of a frame, and the exception is
                // logged once per failed call.
                return GetLiveFrameResult.ErrorResult(StreamLiveStatus.Error);
            }
        }

        #endregion

        #region Private Methods
        
        /// <summary>
        /// Each session is bound to one device type decoded from the device id string; an invalid
        /// Guid string throws here.
        /// </summary>
        protected override BaseStreamSession CreateSession(string deviceId, Guid streamId, Guid sessionId) {
            Device device = new Guid(deviceId).GetDevice();
            
            return new StreamSession(
                Container.ConnectionManager, device, sessionId, streamId);
        }

        #endregion

    }
}
