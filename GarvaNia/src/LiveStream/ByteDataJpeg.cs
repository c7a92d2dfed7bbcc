/*
 * Builds JPEG video frames; every one is marked as a sync frame and uses a single timestamp for
 * both sync and frame time.
 */
using System;
using RtspClientSharp.RawFrames.Video;

namespace GarvaNia.LiveStream
{
	internal class ByteDataJpeg : ByteDataVideo
	{
		/// <summary>
		/// Stores the given array itself rather than a copy, so the caller must not change it
		/// afterwards; the logo source passes the same array for every frame.
		/// </summary>
		public ByteDataJpeg(byte[] image, DateTime dateTime)
		{
			Data = image;
			
			BaseHeader = new VideoHeader
			{
				Length = (ulong)Data.Length,
				CodecType = 1,
				SyncFrame = true,
				TimestampSync = dateTime,
				TimestampFrame = dateTime
			};
		}

		public ByteDataJpeg(RawJpegFrame frame)
		{
			Data = CopyData(frame.FrameSegment);
			BaseHeader = new VideoHeader
			{
				Length = (ulong)Data.Length,
				CodecType = 1, // MJPEG
				SyncFrame = true,
				TimestampSync = frame.Timestamp,
				TimestampFrame = frame.Timestamp
			};
		}
	}
}
