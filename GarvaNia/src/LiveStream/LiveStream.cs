/*
 * Holds one stream's queue of outgoing frames and stamps each frame with an increasing sequence
 * number as it is queued; producers check the enabled flag before queueing.
 */
using System.Collections.Concurrent;
using GarvaNia.DriverFramework.Managers;
using GarvaNia.Util;
using Serilog;
using RtspClientSharp.RawFrames.Audio;
using RtspClientSharp.RawFrames.Video;
using RtspClientSharp.RawFrames;

namespace GarvaNia.LiveStream
{
    public class LiveStream
    {
        private bool _enabled;
        
        private int _sequenceNr;
        
        public void Enable()
        {
            if (IsEnabled) return;
            // Enabling replaces the queue, so frames left over from an earlier enabled period are
            // discarded; calling Enable while already enabled keeps the current queue.
            _buffer = new ConcurrentQueue<GenericByteData>();

            _enabled = true;
        }
        
        public void Disable()
        {
            _enabled = false;
        }

        public bool IsEnabled => _enabled;
        
        public void Enqueue(GenericByteData genericByteData)
        {
            // Enable never resets the counter, so numbering continues across disable and enable:
            // frames 0, 1 and 2, then 3 after re-enabling.
            genericByteData.Header.SequenceNumber = _sequenceNr++;
            _buffer.Enqueue(genericByteData);
        }
  
        public bool TryDequeue(out GenericByteData genericByteData)
        {
            return _buffer.TryDequeue(out genericByteData);
        }

        private ConcurrentQueue<GenericByteData> _buffer = new ConcurrentQueue<GenericByteData>();
    }
}
