/*
 * Serves a fixed logo image as video and silence frames as audio. A one-second timer produces one
 * JPEG frame and one silence frame per tick, each only if its stream is enabled, and queues them
 * in per-stream LiveStream objects that TakeFrame drains. Streams are keyed by the configured
 * stream ids; the GPS entry can be enabled, but no frames are produced for it.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Threading;
using GarvaNia.DriverFramework.Managers;
using GarvaNia.Util;
using Serilog;

using VideoOS.Platform.DriverFramework.Data;

namespace GarvaNia.LiveStream
{
    public class MuxedLiveStreamLogo : IMuxedLiveStream, IDisposable
    {
        private static readonly byte[] _logo;

        private readonly Dictionary<Guid, LiveStream> _liveStreams = new Dictionary<Guid, LiveStream>()
        {
            { ConfigurationManager.VideoStreamId, new LiveStream() },
            { ConfigurationManager.AudioStreamId, new LiveStream() },
            { ConfigurationManager.GpsStreamId, new LiveStream() }
        };
        
        // Unfortunately we cannot subscribe to frame request events, so frames are generated on a timer
        private Timer _timer;

        static MuxedLiveStreamLogo()
        {
            // Load logo
            _logo = Util.Helpers.Resource.Extract(Assembly.GetExecutingAssembly(), "GarvaNia.Resources.Dallabex-Logo-1280x720.jpg");
            // A missing resource makes the static constructor throw, so the first use of the type
            // fails with a TypeInitializationException.
            if (_logo is null)
            {
                Log.Error("Failed to load logo from resources");
                throw new KeyNotFoundException();
            }
        }

        public MuxedLiveStreamLogo()
        {
            // A due time of zero makes the first tick fire at once; the callbacks run on
            // thread-pool threads, separate from the threads that call TakeFrame.
            _timer = new Timer(
                GenerateFrames,
                null,
                TimeSpan.FromMilliseconds(0),
                TimeSpan.FromSeconds(1));
        }
        
        public void Dispose()
        {
            _timer.Dispose();
        }

        private void GenerateFrames(object state)
        {
            GenerateVideoFrame();
            GenerateAudioFrame();
        }

        private void GenerateVideoFrame()
        {
            var liveStream = _liveStreams[ConfigurationManager.VideoStreamId];
            if (liveStream.IsEnabled)
            {
                liveStream.Enqueue(new ByteDataJpeg(_logo, DateTime.UtcNow));
            }
        }

        private void GenerateAudioFrame()
        {
            var liveStream = _liveStreams[ConfigurationManager.AudioStreamId];
            if (liveStream.IsEnabled)
            {
                liveStream.Enqueue(new ByteDataSilence(DateTime.UtcNow));
            }
        }
        
        public void Enable(Guid streamId)
        {
            // An id that is not one of the three configured ones throws KeyNotFoundException from
            // the dictionary lookup.
            _liveStreams[streamId].Enable();
        }
        
        public void Disable(Guid streamId)
        {
            _liveStreams[streamId].Disable();
        }

        public GenericByteData TakeFrame(Guid streamId)
        {
            // Returns null when the queue is empty, for example when frames are taken more often
            // than once per second.
            return _liveStreams[streamId].TryDequeue(out var genericByteData) ? genericByteData : null;
        }
    }
}
