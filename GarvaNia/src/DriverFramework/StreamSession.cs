/*
 * Serves live frames for one stream of a device from the muxed live stream held by the connection
 * manager. Constructing a session enables that stream id, and Close disables it, so every session
 * should be closed. GetLiveFrame polls TakeFrame and sleeps between tries until a frame arrives or
 * the timeout runs out.
 */
using GarvaNia.LiveStream;
using System;
using System.Threading;
using VideoOS.Platform.DriverFramework.Data;
using VideoOS.Platform.DriverFramework.Managers;

namespace GarvaNia.DriverFramework
{
    class StreamSession : BaseStreamSession
    {
        IMuxedLiveStream _muxedLiveStream;
        string _deviceName;
        Device _device;
        Guid _sessionId;
        Guid _streamId;

        public StreamSession(Managers.ConnectionManager connectionManager, Device device, Guid sessionId, Guid streamId)
        {
            this._muxedLiveStream = connectionManager.MuxedLiveStream;
            this._deviceName = connectionManager.Device.Name;
            this._device = device;
            this._sessionId = sessionId;
            this._streamId = streamId;
            // Enabling in the constructor means frames can start to collect for this stream before
            // the first GetLiveFrame call.
            this._muxedLiveStream.Enable(_streamId);
        }

        public override void Close()
        {
            this._muxedLiveStream.Disable(_streamId);
        }

        public override bool GetLiveFrame(TimeSpan timeout, out BaseDataHeader header, out byte[] data)
        {
            // For example, a timeout of 800 ms gives a poll interval of 100 ms and a deadline 700
            // ms from now. Polls run at about 0, 100, …, 700 ms, so there are about eight tries. A
            // zero timeout gives a zero interval and a deadline of now, so one empty poll returns
            // false at once.
            var loopWaitTimeout = TimeSpan.FromTicks(timeout.Ticks / 8);           // Poll time to wait 1/8th of requested time
            var endTime = DateTime.UtcNow + timeout - loopWaitTimeout;              // subtract poll time so exact time is not valid
            while (true)
            {
                var frame = this._muxedLiveStream.TakeFrame(this._streamId);
                if (frame != null)
                {
                    header = frame.Header;
                    data = frame.Data;
                    return true;
                }
                else
                {
                    // Returns false with null header and data once the deadline has passed. The
                    // caller is not told why no frame arrived.
                    if (DateTime.UtcNow >= endTime)
                    {
                        header = null;
                        data = null;
                        return false;
                    }
                    Thread.Sleep(loopWaitTimeout);
                }
            }
        }
    }
}
