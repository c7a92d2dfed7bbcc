/*
 * Plays back the GPS track of recordings. Each block is one GPS sample, and it is turned into a
 * metadata XML frame holding the position and speed. Block times come from neighbouring samples,
 * and at the track's edges they fall back to the adjacent recording, as in the base session.
 */
using Mp4Parser.Tracks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using VideoOS.Platform.DriverFramework.Data;
using VideoOS.Platform.Metadata;

namespace GarvaNia.PlaybackSessions
{
    public class PlaybackSessionGps : PlaybackSession
    {
        /// <summary>
        /// One serializer per session, reused for every frame this session writes.
        /// </summary>
        protected MetadataSerializer _serializer = new();

        public PlaybackSessionGps(Api.Models.Device device, Guid playbackId, DriverFramework.Container container) : base(device, playbackId, container)
        {
        }

        protected GpsTrack _gpsTrack => _track as GpsTrack;

        /// <summary>
        /// The lower bound is the first sample's time. A recording without a GPS track gives null.
        /// </summary>
        protected override DateTime? LowerBound(RecordingIndex recordingIndex) => recordingIndex.Gps?.SampleTimeAbsolute(0);
        /// <summary>
        /// Assumes at least one sample; with a count of 0 the unsigned last index wraps around.
        /// </summary>
        protected override DateTime? UpperBound(RecordingIndex recordingIndex) => recordingIndex.Gps?.SampleTimeAbsolute(recordingIndex.Gps.SampleCount - 1);

        protected override Track Track()
        {
            if (Recording is null)
                return null;
            return Recording.RecordingIndex.Gps;
        }

        /// <summary>
        /// Returns the index of the sample nearest the time, as an int for _block.Index.
        /// </summary>
        protected override int ClosestBlockIndex(DateTime dateTime)
        {
            return (int)_gpsTrack.ClosestSampleIndex(dateTime);
        }

        protected override void BlockDataRange(int blockIndex, out long blockDataOffsetMin, out long blockDataOffsetMax)
        {
            blockDataOffsetMin = _track.SampleOffset((uint)blockIndex);
            // Example: a 20-byte sample at offset 500 spans 500 to 519.
            blockDataOffsetMax = _track.SampleSize((uint)blockIndex) + blockDataOffsetMin - 1; // Offsets are inclusive, so sample offset 0 spans 0-3
        }

        protected override DateTime? PreviousBlockTime(int blockIndex, DateTime cursor)
        {
            // Before the first sample, the previous time is the end of the previous recording.
            if (blockIndex == 0)
                return PreviousRecording(cursor);

            return _track.SampleTimeAbsolute(blockIndex - 1);
        }

        protected override DateTime? NextBlockTime(int blockIndex, DateTime cursor)
        {
            // After the last sample, the next time is the start of the next recording.
            if (blockIndex == _gpsTrack.SampleCount - 1)
                return NextRecording(cursor);

            return _track.SampleTimeAbsolute(blockIndex + 1);
        }

        /// <summary>
        /// Returns one frame per GPS sample, timestamped with that sample's absolute time.
        /// </summary>
        protected override List<PlaybackFrame> BlockFrames()
        {
            var timeStamp = _track.SampleTimeAbsolute(_block.Index);
            var encoded = MilestoneEncodedMetadata();
            var header = new MetadataHeader
            {
                Length = (ulong)encoded.Length,
                SequenceNumber = _block.Index,
                Timestamp = timeStamp
            };

            return new List<PlaybackFrame>
            {
                new PlaybackFrame
                { 
                    Data = encoded,
                    Header = header
                }
            };
        }

        private byte[] MilestoneEncodedMetadata()
        {
            var stream = new MetadataStream();

            // The loaded buffer holds exactly one GPS sample in the recording's own format.
            var data = GpsData.ParseRecordingFormat(_block.Buffer);
            if (data.HasFix)
            {
                stream.NavigationalData = new NavigationalData
                {
                    Latitude = data.Latitude,
                    Longitude = data.Longitude,
                    Speed = data.Speed / 3.6 // km/h to m/s
                };
            }
            else
            {
                // Without a fix, an empty navigational record is still written, so playback gets a
                // frame for every sample.
                stream.NavigationalData = new NavigationalData();
            }

            var outputStream = new MemoryStream();
            // The serializer writes the metadata stream as XML into memory, and those bytes become
            // the frame data.
            _serializer.WriteMetadataXml(outputStream, stream);
            return outputStream.ToArray();
        }
    }
}
