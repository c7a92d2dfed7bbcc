/*
 * Wraps an H.264 I-frame as a sync frame: the SPS/PPS bytes come first, then the frame bytes, and
 * the frame's own timestamp is used as both sync time and frame time.
 */
using RtspClientSharp.RawFrames.Video;

namespace GarvaNia.LiveStream
{
	internal class ByteDataH264I : ByteDataVideo
	{
		public ByteDataH264I(RawH264IFrame frame)
		{
			Data = CopyData(frame.SpsPpsSegment, frame.FrameSegment);
			BaseHeader = new VideoHeader
			{
				Length = (ulong)Data.Length,
				CodecType = 10,
				SyncFrame = true,
				TimestampSync = frame.Timestamp,
				TimestampFrame = frame.Timestamp
			};
		}
	}
}
