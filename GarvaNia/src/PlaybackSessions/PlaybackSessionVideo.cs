/*
 * Plays back the H.264 video track of recordings, one GOP at a time. A block's byte range covers
 * every frame in its GOP. Each frame is converted from length-prefixed NAL units to start-code
 * form, and the GOP's first frame gets the SPS and PPS in front. The previous and next links move
 * by GOP start times and fall back to the adjacent recording at the track's edges.
 */
using Mp4Parser.Boxes;
using Mp4Parser.Tracks;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using VideoOS.Platform.DriverFramework.Data;

namespace GarvaNia.PlaybackSessions
{
    public class PlaybackSessionVideo : PlaybackSession
    {
        public PlaybackSessionVideo(Api.Models.Device device, Guid playbackId, DriverFramework.Container container) : base(device, playbackId, container)
        {
        }

        protected VideoTrack _videoTrack => _track as VideoTrack;

        /// <summary>
        /// Both bounds are GOP starts: the first frame of the first GOP and the first frame of the
        /// last GOP. The later frames of the last GOP fall outside UpperBound.
        /// </summary>
        protected override DateTime? LowerBound(RecordingIndex recordingIndex) => recordingIndex.Video?.SampleTimeAbsolute(recordingIndex.Video.SampleIndexMin(0));
        protected override DateTime? UpperBound(RecordingIndex recordingIndex) => recordingIndex.Video?.SampleTimeAbsolute(recordingIndex.Video.SampleIndexMin(recordingIndex.Video.GopCount - 1));

        protected override Track Track()
        {
            if (Recording is null)
                return null;
            return Recording.RecordingIndex.Video;
        }

        /// <summary>
        /// Blocks are GOPs here, so the cursor snaps to the GOP closest to the time.
        /// </summary>
        protected override int ClosestBlockIndex(DateTime dateTime)
        {
            return (int)_videoTrack.ClosestGopIndex(dateTime);
        }

        /// <summary>
        /// Takes the smallest start and largest inclusive end over all frames of the GOP, so the
        /// range is correct whatever order the frames sit in the file. Example: frames at 1000
        /// (size 50) and 1050 (size 30) give 1000 to 1079.
        /// </summary>
        protected override void BlockDataRange(int blockIndex, out long blockDataOffsetMin, out long blockDataOffsetMax)
        {
            var firstFrame = _videoTrack.SampleIndexMin(blockIndex);
            var lastFrame = _videoTrack.SampleIndexMax(blockIndex);

            // These extreme start values let the first frame set both ends.
            blockDataOffsetMin = long.MaxValue;
            blockDataOffsetMax = long.MinValue;

            for (var frameNr = firstFrame; frameNr <= lastFrame; frameNr++)
            {
                var offsetMin = _track.SampleOffset(frameNr);
                var offsetMax = _track.SampleSize(frameNr) + offsetMin - 1; // Offsets are inclusive, so sample offset 0 spans 0-3

                blockDataOffsetMin = Math.Min(blockDataOffsetMin, offsetMin);
                blockDataOffsetMax = Math.Max(blockDataOffsetMax, offsetMax);
            }
        }

        protected override DateTime? PreviousBlockTime(int blockIndex, DateTime cursor)
        {
            if (blockIndex == 0)
                return PreviousRecording(cursor);

            // Previous and next times are the starts of the neighbouring GOPs.
            return _track.SampleTimeAbsolute(_videoTrack.SampleIndexMin(blockIndex - 1));
        }

        protected override DateTime? NextBlockTime(int blockIndex, DateTime cursor)
        {
            if (blockIndex == _videoTrack.GopCount - 1)
                return NextRecording(cursor);

            return _track.SampleTimeAbsolute(_videoTrack.SampleIndexMin(blockIndex + 1));
        }

        protected override List<PlaybackFrame> BlockFrames()
        {
            var firstFrame = _videoTrack.SampleIndexMin(_block.Index);
            var lastFrame = _videoTrack.SampleIndexMax(_block.Index);

            var frames = new List<PlaybackFrame>((int)(lastFrame - firstFrame) + 1);

            // Every frame in the GOP carries the time of its first frame as TimestampSync.
            var timeStampSync = _track.SampleTimeAbsolute(firstFrame);

            for (var frameNr = firstFrame; frameNr <= lastFrame; frameNr++)
            {
                // Only the GOP's first frame is flagged as a sync frame.
                var syncFrame = (frameNr == firstFrame);
                var timeStampFrame = _track.SampleTimeAbsolute(frameNr);

                var encoded = MilestoneEncodedVideo(frameNr);
                var header = new VideoHeader
                {
                    Length = (ulong)encoded.Length,
                    SequenceNumber = (int)frameNr,
                    CodecType = 10u, // H.264
                    SyncFrame = syncFrame,
                    TimestampFrame = timeStampFrame,
                    TimestampSync = timeStampSync
                };

                frames.Add(new PlaybackFrame
                {
                    Data = encoded,
                    Header = header,
                    AnyMotion = true
                });
            }

            return frames;
        }

        private byte[] MilestoneEncodedVideo(uint frameNr)
        {
            var offsetMin = _track.SampleOffset(frameNr);
            var size = _track.SampleSize(frameNr);

            // Reads the frame from the block buffer, shifted by the block's start. Example: a
            // block at 1000 and a frame at 1200 start at buffer index 200. Position counts from
            // zero within this view, so the loop below stops at the frame's end.
            var stream = new MemoryStream(_block.Buffer, (int)(offsetMin - _block.OffsetMin), (int)size);
            var output = new MemoryStream();

            // Parameter sets go only in front of the GOP's first frame, each preceded by a 00 00
            // 00 01 start code.
            if (frameNr == _videoTrack.SampleIndexMin(_block.Index))
            {
                foreach (var sps in _videoTrack.SpsList)
                {
                    output.WriteBEUInt32(1);
                    output.WriteBytes(sps);
                }

                foreach (var pps in _videoTrack.PpsList)
                {
                    output.WriteBEUInt32(1);
                    output.WriteBytes(pps);
                }
            }

            // Each 4-byte big-endian NAL length prefix is replaced by a 00 00 00 01 start code,
            // followed by that many bytes of NAL data.
            while (stream.Position < size)
            {
                var nalUnitSize = stream.ReadBEUInt32();
                output.WriteBEUInt32(1);
                output.WriteBytes(stream.ReadBytes((int)nalUnitSize));
            }

            return output.ToArray();
        }
    }
}
