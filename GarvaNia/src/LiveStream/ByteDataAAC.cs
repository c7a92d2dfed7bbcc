using RtspClientSharp.RawFrames.Audio;

namespace GarvaNia.LiveStream
{
	internal class ByteDataAAC : ByteDataAudio
	{
		public ByteDataAAC(RawAACFrame frame) : base(frame)
		{
			Header.CodecType = 18; // AAC
			Header.CodecSubtype = 0; // MPEG4-GENERIC
			// Channel count, rate and bit depth are fixed, not read from the frame, so the sample
			// count is only an estimate: 400 bytes give 400 * 8 / 16 = 200.
			Header.ChannelCount = 1; // Note: Not enumerating AAC-HADC version, so this is actually not set
			Header.Frequency = 48000; // Note: Not enumerating AAC-HADC version, so this is actually not set
			Header.BitsPerSample = 16; // Note: Not enumerating AAC-HADC version, so this is actually not set
			Header.SampleCount = (Data.Length * 8) / Header.BitsPerSample;
		}
	}
}
