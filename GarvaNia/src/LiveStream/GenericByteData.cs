using System;
using Serilog;
using RtspClientSharp.RawFrames.Audio;
using RtspClientSharp.RawFrames.Video;
using RtspClientSharp.RawFrames;
using VideoOS.Platform.DriverFramework.Data;

namespace GarvaNia.LiveStream
{
	/// <summary>
	/// Base for one frame of encoded data plus the header the platform needs to place it in time.
	/// </summary>
	public abstract class GenericByteData
	{
		// Note: this is a hack to circumvent C# limitations
		// Instead of declaring the field as a protected override the subclass properly sets its BaseHeader, we
		// work around it by introducing an artificial abstract property (that only the subclasses need to override)
		public BaseDataHeader Header => BaseHeader;

		protected abstract BaseDataHeader BaseHeader { get; set; }

		public byte[] Data { get; protected set; }

		/// <summary>
		/// Joins the segments in order into one new array, so the frame no longer depends on the
		/// receive buffers. For segments of 20 and 300 bytes the result is 320 bytes, the second
		/// starting at offset 20.
		/// </summary>
		protected byte[] CopyData(params ArraySegment<byte>[] dataBlocks)
		{
			// Step 1: Determine how much space we need to reserve
			int total = 0;
			foreach (var block in dataBlocks)
			{
				total += block.Count;
			}

			// Step 2: Concatenate all data to array
			var data = new byte[total];
			int offset = 0;
			foreach (var block in dataBlocks)
			{
				Buffer.BlockCopy(block.Array, block.Offset, data, offset, block.Count);
				offset += block.Count;
			}

			return data;
		}
	}

	public class ByteDataVideo : GenericByteData
	{
		public new VideoHeader Header => BaseHeader as VideoHeader;

		protected override BaseDataHeader BaseHeader { get; set; }
		
		public ByteDataVideo() { }
	}

	public class ByteDataAudio : GenericByteData
	{
		public new AudioHeader Header => BaseHeader as AudioHeader;
		
		protected override BaseDataHeader BaseHeader { get; set; }
		
		public ByteDataAudio() { }
		
		/// <summary>
		/// Fills only length and timestamp; each codec subclass sets the rest of the header after
		/// this runs.
		/// </summary>
		protected ByteDataAudio(RawAudioFrame frame)
		{
			Data = CopyData(frame.FrameSegment);
			BaseHeader = new AudioHeader
			{
				Length = (ulong)Data.Length,
				Timestamp = frame.Timestamp
			};
		}
	}
}
