// Small working replacement for the RtspClientSharp library: the frames the client hands on.
using System;

namespace RtspClientSharp.RawFrames
{
    public abstract class RawFrame
    {
        protected RawFrame(DateTime timestamp, ArraySegment<byte> frameSegment)
        {
            Timestamp = timestamp;
            FrameSegment = frameSegment;
        }

        public DateTime Timestamp { get; }
        public ArraySegment<byte> FrameSegment { get; }
    }
}

namespace RtspClientSharp.RawFrames.Video
{
    public abstract class RawVideoFrame : RawFrame
    {
        protected RawVideoFrame(DateTime timestamp, ArraySegment<byte> frameSegment) : base(timestamp, frameSegment) { }
    }

    /// <summary>
    /// An H.264 access unit with an IDR picture, in Annex B form; SpsPpsSegment holds the
    /// parameter sets that decode it, also in Annex B form.
    /// </summary>
    public class RawH264IFrame : RawVideoFrame
    {
        public RawH264IFrame(DateTime timestamp, ArraySegment<byte> frameSegment, ArraySegment<byte> spsPpsSegment) : base(timestamp, frameSegment)
        {
            SpsPpsSegment = spsPpsSegment;
        }

        public ArraySegment<byte> SpsPpsSegment { get; }
    }

    public class RawH264PFrame : RawVideoFrame
    {
        public RawH264PFrame(DateTime timestamp, ArraySegment<byte> frameSegment) : base(timestamp, frameSegment) { }
    }

    public class RawJpegFrame : RawVideoFrame
    {
        public RawJpegFrame(DateTime timestamp, ArraySegment<byte> frameSegment) : base(timestamp, frameSegment) { }
    }
}

namespace RtspClientSharp.RawFrames.Audio
{
    public abstract class RawAudioFrame : RawFrame
    {
        protected RawAudioFrame(DateTime timestamp, ArraySegment<byte> frameSegment) : base(timestamp, frameSegment) { }
    }

    public abstract class RawG711Frame : RawAudioFrame
    {
        protected RawG711Frame(DateTime timestamp, ArraySegment<byte> frameSegment, int sampleRate, int channels) : base(timestamp, frameSegment)
        {
            SampleRate = sampleRate;
            Channels = channels;
        }

        public int SampleRate { get; }
        public int Channels { get; }
    }

    public class RawG711AFrame : RawG711Frame
    {
        public RawG711AFrame(DateTime timestamp, ArraySegment<byte> frameSegment, int sampleRate, int channels) : base(timestamp, frameSegment, sampleRate, channels) { }
    }

    public class RawG711UFrame : RawG711Frame
    {
        public RawG711UFrame(DateTime timestamp, ArraySegment<byte> frameSegment, int sampleRate, int channels) : base(timestamp, frameSegment, sampleRate, channels) { }
    }

    /// <summary>
    /// G.726 audio; BitsPerCodedSample is the payload name's bit rate over 8 kHz, e.g. 4 for G726-32.
    /// </summary>
    public class RawG726Frame : RawAudioFrame
    {
        public RawG726Frame(DateTime timestamp, ArraySegment<byte> frameSegment, int bitsPerCodedSample) : base(timestamp, frameSegment)
        {
            BitsPerCodedSample = bitsPerCodedSample;
        }

        public int BitsPerCodedSample { get; }
    }

    /// <summary>
    /// One AAC access unit without any header.
    /// </summary>
    public class RawAACFrame : RawAudioFrame
    {
        /// <summary>
        /// Unlike the library's RawAACFrame, this one has no ConfigSegment, so the AAC
        /// configuration from the SDP fmtp line never reaches the frame handler.
        /// </summary>
        public RawAACFrame(DateTime timestamp, ArraySegment<byte> frameSegment) : base(timestamp, frameSegment) { }
    }

    public class RawPCMFrame : RawAudioFrame
    {
        public RawPCMFrame(DateTime timestamp, ArraySegment<byte> frameSegment, int sampleRate, int bitsPerSample, int channels) : base(timestamp, frameSegment)
        {
            SampleRate = sampleRate;
            BitsPerSample = bitsPerSample;
            Channels = channels;
        }

        public int SampleRate { get; }
        public int BitsPerSample { get; }
        public int Channels { get; }
    }
}
