/*
 * An RTSP stream source whose URI comes from the connection manager. It keeps an extra GPS stream
 * outside the base class, so enabling or disabling GPS neither activates nor deactivates the RTSP
 * connection.
 */
using System;
using GarvaNia.DriverFramework.Managers;

namespace GarvaNia.LiveStream
{
    public class MuxedLiveStreamT3 : MuxedLiveStreamRtsp
    {
        private ConnectionManager _connectionManager;
        
        private readonly LiveStream _gps = new LiveStream();
        
        public MuxedLiveStreamT3(ConnectionManager connectionManager)
        {
            _connectionManager = connectionManager;
        }
        
        /// <summary>
        /// The URI is fetched from the connection manager on every call rather than stored.
        /// </summary>
        protected override Uri RtspUri() => _connectionManager.FetchLiveStreamUri();
       
        public override void Enable(Guid streamId)
        {
            if (streamId == ConfigurationManager.GpsStreamId)
            {
                _gps.Enable();
            }
            else
            {
                base.Enable(streamId);
            }
        }
        
        public override void Disable(Guid streamId)
        {
            if (streamId == ConfigurationManager.GpsStreamId)
            {
                _gps.Disable();
            }
            else
            {
                base.Disable(streamId);
            }
        }

        public override GenericByteData TakeFrame(Guid streamId)
        {
            if (streamId == ConfigurationManager.GpsStreamId)
            {
                // Returns null when no GPS frame is queued; GPS ids never reach the base
                // dictionary, which has no GPS entry.
                return _gps.TryDequeue(out var genericByteData) ? genericByteData : null;
            }

            return base.TakeFrame(streamId);
        }
    }
}
