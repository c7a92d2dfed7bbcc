/*
 * Turns raw RTSP frames into queued video and audio frames for two streams. Enabling a stream
 * activates the RTSP connection, and it is deactivated once no stream is enabled. ReceiveFrame
 * drops frames whose stream is disabled and sends the rest, by runtime type, to a HandleFrame
 * overload that wraps the frame and queues it. H.264 P-frames are tied to the timestamp of the
 * last I-frame and are dropped until an I-frame has arrived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarvaNia.DriverFramework.Managers;
using RtspClientSharp.RawFrames;
using RtspClientSharp.RawFrames.Audio;
using RtspClientSharp.RawFrames.Video;
using Serilog;

namespace GarvaNia.LiveStream
{
    public abstract class MuxedLiveStreamRtsp : RtspConnection, IMuxedLiveStream
    {
        private readonly Dictionary<Guid, LiveStream> _liveStreams = new Dictionary<Guid, LiveStream>()
        {
            { ConfigurationManager.VideoStreamId, new LiveStream() },
            { ConfigurationManager.AudioStreamId, new LiveStream() }
        };

        private LiveStream _video => _liveStreams[ConfigurationManager.VideoStreamId];
        private LiveStream _audio => _liveStreams[ConfigurationManager.AudioStreamId];
        
        /// <summary>
        /// Timestamp of the latest H.264 I-frame; null means there has been no sync point since
        /// start or since video was last disabled.
        /// </summary>
        DateTime? _lastSyncTime = null;

        public virtual void Enable(Guid streamId)
        {
            _liveStreams[streamId].Enable();
            Activate();
        }
        
        public virtual void Disable(Guid streamId)
        {
            _liveStreams[streamId].Disable();
            // I-frames are dropped while video is off, so after enabling P-frames wait for a new one.
            if (!_video.IsEnabled)
                _lastSyncTime = null;
            if (!_liveStreams.Values.Any(liveStream => liveStream.IsEnabled))
            {
                Deactivate();
            }
        }

        public virtual GenericByteData TakeFrame(Guid streamId)
        {
            return _liveStreams[streamId].TryDequeue(out var genericByteData) ? genericByteData : null;
        }

        protected override void ReceiveFrame(object sender, RawFrame rawFrame)
        {
            // Discard audio frames if we don't need them
            if (!_audio.IsEnabled && rawFrame is RawAudioFrame) return;
            
            // Discard video frames if we don't need them
            if (!_video.IsEnabled && rawFrame is RawVideoFrame) return;
            
            // Casting to dynamic makes overload resolution use the frame's runtime type, so the
            // most specific HandleFrame overload runs. For example, a RawG711AFrame reaches the
            // A-law overload, while an audio type with no overload of its own falls back to the
            // RawAudioFrame one and is logged.
            HandleFrame(rawFrame as dynamic);
        }

        private void HandleFrame(RawFrame frame)
        {
            Log.Error("Dropping unexpected frame type {FrameType}", frame.GetType().Name);
        }
        
        private void HandleFrame(RawVideoFrame frame)
        {
            Log.Error("Dropping unhandled video frame type {VideoFrameType}", frame.GetType().Name);
        }

        private void HandleFrame(RawAudioFrame frame)
        {
            Log.Error("Dropping unhandled audio frame type {AudioFrameType}", frame.GetType().Name);
        }

        private void HandleFrame(RawG711AFrame frame)
        {
            _audio.Enqueue(new ByteDataG711A(frame));
        }

        private void HandleFrame(RawG711UFrame frame)
        {
            _audio.Enqueue(new ByteDataG711U(frame));
        }

        private void HandleFrame(RawG726Frame frame)
        {
            _audio.Enqueue(new ByteDataG726(frame));
        }

        private void HandleFrame(RawAACFrame frame)
        {
            _audio.Enqueue(new ByteDataAAC(frame));
        }

        private void HandleFrame(RawPCMFrame frame)
        {
            _audio.Enqueue(new ByteDataPCM(frame));
        }

        private void HandleFrame(RawJpegFrame frame)
        {
            _video.Enqueue(new ByteDataJpeg(frame));
        }

        private void HandleFrame(RawH264IFrame frame)
        {
            // Set before queueing so that every later P-frame uses this I-frame's time as its
            // TimestampSync.
            _lastSyncTime = frame.Timestamp;
            _video.Enqueue(new ByteDataH264I(frame));
        }

        private void HandleFrame(RawH264PFrame frame)
        {
            if (!_lastSyncTime.HasValue)
            {
                // Drop P-frames until we received the first I-frame which constitutes a sync point
                return;
            }
            
            _video.Enqueue(new ByteDataH264P(frame, _lastSyncTime.Value));
        }
    }
}
