/*
 * Plays back the audio track of recordings. Each block is one AAC sample, sent as a single frame
 * with an ADTS header in front. MoveCursor extends the base move by reading the track's
 * AudioSpecificConfig, which the ADTS header needs. Neighbouring sample times drive the previous
 * and next links, and at the track's edges they fall back to the adjacent recording.
 */
using Mp4Parser.Boxes;
using Mp4Parser.ElementaryStream;
using Mp4Parser.Tracks;
using System;
using System.IO;
using System.Collections.Generic;
using VideoOS.Platform.DriverFramework.Data;
using Serilog;

namespace GarvaNia.PlaybackSessions
{
    public class PlaybackSessionAudio : PlaybackSession
    {
        /// <summary>
        /// Refreshed on every move that finds a recording; used when building each frame's ADTS
        /// header.
        /// </summary>
        protected AudioSpecificConfig _audioConfig;

        public PlaybackSessionAudio(Api.Models.Device device, Guid playbackId, DriverFramework.Container container) : base(device, playbackId, container)
        {
        }

        protected AudioTrack _audioTrack => _track as AudioTrack;

        /// <summary>
        /// The bounds are the times of the first and last samples. A recording without an audio
        /// track gives null.
        /// </summary>
        protected override DateTime? LowerBound(RecordingIndex recordingIndex) => recordingIndex.Audio?.SampleTimeAbsolute(0);
        protected override DateTime? UpperBound(RecordingIndex recordingIndex) => recordingIndex.Audio?.SampleTimeAbsolute(recordingIndex.Audio.SampleCount - 1);

        protected override Track Track()
        {
            if (Recording is null)
                return null;
            return Recording.RecordingIndex.Audio;
        }

        /// <summary>
        /// Rounds the time to a sample index, and the cast narrows it to int for _block.Index.
        /// </summary>
        protected override int ClosestBlockIndex(DateTime dateTime)
        {
            return (int)_audioTrack.ClosestSampleIndex(dateTime);
        }

        protected override void BlockDataRange(int blockIndex, out long blockDataOffsetMin, out long blockDataOffsetMax)
        {
            blockDataOffsetMin = _track.SampleOffset((uint)blockIndex);
            // Example: a sample at offset 100 with size 4 gives the range 100 to 103.
            blockDataOffsetMax = _track.SampleSize((uint)blockIndex) + blockDataOffsetMin - 1; // Offsets are inclusive, so sample offset 0 spans 0-3
        }

        protected override DateTime? PreviousBlockTime(int blockIndex, DateTime cursor)
        {
            if (blockIndex == 0)
                return PreviousRecording(cursor);

            return _track.SampleTimeAbsolute(blockIndex - 1);
        }

        protected override DateTime? NextBlockTime(int blockIndex, DateTime cursor)
        {
            // At the last sample, the next time is the start of the next recording.
            if (blockIndex == _audioTrack.SampleCount - 1)
                return NextRecording(cursor);

            return _track.SampleTimeAbsolute(blockIndex + 1);
        }

        protected override bool MoveCursor(DateTime dateTime)
        {
            // The base move runs first so that Recording and _track are current before the config
            // is read.
            var result = base.MoveCursor(dateTime);
            if (!AtRecording())
                return false;

            _audioConfig = _audioTrack.StreamDescriptor.DecoderConfigDescriptor.DecoderSpecificInfo as AudioSpecificConfig;
            // A recording with no decoder config fails the move, even if the base move loaded the
            // block.
            if (_audioConfig == null)
            {
                Log.Warning($"Unable to find audio decoder configuration for recording {Recording.Id}");
                return false;
            }

            // The base result passes through, so a failed fetch still returns false after the
            // config is read.
            return result;
        }

        /// <summary>
        /// Produces exactly one frame. Its header SampleCount is the whole track's sample count,
        /// not a per-frame count.
        /// </summary>
        protected override List<PlaybackFrame> BlockFrames()
        {
            var timeStamp = _track.SampleTimeAbsolute(_block.Index);
            var encoded = MilestoneEncodedAudio();
            var header = new AudioHeader
            {
                Length = (ulong)encoded.Length,
                SequenceNumber = _block.Index,
                Timestamp = timeStamp,
                CodecType = 18u, // AAC
                ChannelCount = (int)_audioTrack.ChannelCount,
                BitsPerSample = (int)_audioTrack.BitsPerSample,
                Frequency = (int)_audioTrack.SampleRate.ValueInteger,
                SampleCount = (int)_audioTrack.SampleCount
            };

            return new List<PlaybackFrame>
            {
                new PlaybackFrame
                { 
                    Data = encoded,
                    Header = header,
                    AnyMotion = true
                }
            };
        }

        private byte[] MilestoneEncodedAudio()
        {
            var stream = new MemoryStream();
            // The ADTS header is sized from the raw sample length and is written before the sample
            // bytes.
            Adts.WriteHeader(stream, (uint)_block.Buffer.Length, _audioConfig);
            stream.WriteBytes(_block.Buffer);
            return stream.ToArray();
        }
    }
}
