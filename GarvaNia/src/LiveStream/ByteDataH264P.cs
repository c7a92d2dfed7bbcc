/*
 * Wraps an H.264 P-frame as a non-sync video frame; the caller passes the timestamp of the
 * preceding I-frame, which becomes TimestampSync, while TimestampFrame is the P-frame's own time.
 */
using System;
using RtspClientSharp.RawFrames.Video;

namespace GarvaNia.LiveStream
{
	internal class ByteDataH264P : ByteDataVideo
	{
		public ByteDataH264P(RawH264PFrame frame, DateTime timestampSync)
		{
			Data = CopyData(frame.FrameSegment);
			BaseHeader = new VideoHeader
			{
				Length = (ulong)Data.Length,
				CodecType = 10, // H.264
				SyncFrame = false,
				TimestampSync = timestampSync,
				TimestampFrame = frame.Timestamp
			};
		}
	}
}
