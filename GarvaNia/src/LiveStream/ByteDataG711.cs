using RtspClientSharp.RawFrames.Audio;

namespace GarvaNia.LiveStream
{
	internal class ByteDataG711 : ByteDataAudio
	{
		/// <summary>
		/// Each byte is one 8-bit codeword, so 160 bytes give 160 samples.
		/// </summary>
		protected ByteDataG711(RawG711Frame frame) : base(frame)
		{
			Header.CodecType = 3; // A-LAW / U-LAW
			Header.ChannelCount = frame.Channels;
			Header.Frequency = frame.SampleRate;
			Header.BitsPerSample = 16; // Note: We expand 8bit codeword to 16bit when at decoding
			Header.SampleCount = Data.Length;
		}
	}
	
	internal class ByteDataG711A : ByteDataG711
	{
		public ByteDataG711A(RawG711AFrame frame) : base(frame)
		{
			Header.CodecSubtype = 2; // A-LAW
		}
	}
	
	internal class ByteDataG711U : ByteDataG711
	{
		public ByteDataG711U(RawG711UFrame frame) : base(frame)
		{
			Header.CodecSubtype = 1; // U-LAW
		}
	}
}
