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
			// For 4-bit coded samples (32 kbit/s), 80 bytes give 80 * 8 / 4 = 160 samples.
			Header.SampleCount = (Data.Length * 8) / Header.BitsPerSample;
			// Coded sample bit depths other than 2, 3, 4 or 5 throw, and the exception leaves the
			// frame handler.
			switch (frame.BitsPerCodedSample)
			{
				case 2:
					Header.CodecSubtype = 1; // ADPCM 16Kbit/s
					break;
				case 3:
					Header.CodecSubtype = 2; // ADPCM 24Kbit/s
					break;
				case 4:
					Header.CodecSubtype = 3; // ADPCM 32Kbit/s
					break;
				case 5:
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
