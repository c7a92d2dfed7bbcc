/*
 * Builds a one-byte placeholder audio frame that carries only a timestamp, with zero length and
 * zero samples in its header.
 */
using System;

namespace GarvaNia.LiveStream
{
    internal class ByteDataSilence : ByteDataAudio
    {
        /// <summary>
        /// Shared by every instance; Data refers to this array rather than to a copy.
        /// </summary>
        private static byte[] silence = new byte[] { 0x80 };
        
        public ByteDataSilence(DateTime dateTime)
        {
            Data = silence;
            BaseHeader = new AudioHeader {
                Length = 0,
                Timestamp = dateTime,
                CodecType = 1, // PCM
                ChannelCount = 1,
                Frequency = 1,
                BitsPerSample = 8,
                SampleCount = 0 
            };
        }
    }
}
