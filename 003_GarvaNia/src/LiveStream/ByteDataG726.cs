using System;
using RtspClientSharp.RawFrames.Audio;
using RtspClientSharp.RawFrames.Video;

namespace GarvaNia.LiveStream
{
	internal class ByteDataG726 : ByteDataAudio
	{
		public ByteDataG726(RawG726Frame frame) : base(frame)
		{
			Header.CodecType = 9; // G.726
			Header.ChannelCount = 1;
			Header.Frequency = 8000; // Always 8kHz
			Header.BitsPerSample = frame.BitsPerCodedSample;
			// For 32-bit coded samples, 80 bytes give 80 * 8 / 32 = 20 samples.
			Header.SampleCount = (Data.Length * 8) / Header.BitsPerSample;
			// Bit depths other than 16, 24, 32 or 40 throw, and the exception leaves the frame
			// handler.
			switch (frame.BitsPerCodedSample)
			{
				case 16:
					Header.CodecSubtype = 1; // ADPCM 16Kbit/s
					break;
				case 24:
					Header.CodecSubtype = 2; // ADPCM 24Kbit/s
					break;
				case 32:
					Header.CodecSubtype = 3; // ADPCM 32Kbit/s
					break;
				case 40:
					Header.CodecSubtype = 4; // ADPCM 40Kbit/s
					break;
				default:
					throw new NotSupportedException(
						$"G.726 audio stream with coded sample bit depth of {frame.BitsPerCodedSample} is not supported");
			}
		}
	}
	
	internal class ByteDataPCM : ByteDataAudio
	{
		public ByteDataPCM(RawPCMFrame frame) : base(frame)
		{
			Header.CodecType = 2; // ADPCM
			Header.CodecSubtype = 2; // PCM
			Header.ChannelCount = frame.Channels;
			Header.Frequency = frame.SampleRate;
			Header.BitsPerSample = frame.BitsPerSample;
			// For 16-bit samples, 320 bytes give 320 * 8 / 16 = 160 samples, counted across all
			// channels.
			Header.SampleCount = (Data.Length * 8) / Header.BitsPerSample;
		}
	}
}
