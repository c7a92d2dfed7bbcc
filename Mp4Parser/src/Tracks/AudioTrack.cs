/*
 * Audio track that finds the MP4 audio sample entry and its elementary stream descriptor inside
 * the sample description. It exposes the entry's rate, sample size and channel count, and treats
 * each track sample as one AAC frame.
 */
using System;
using MatrixIO.IO.Bmff;
using MatrixIO.IO.Bmff.Boxes;
using GarvaNia.Util.Helpers;
using Mp4Parser.Boxes;
using Mp4Parser.ElementaryStream;

namespace Mp4Parser.Tracks
{
    public class AudioTrack : Track
    {
        /// <summary>
        /// Each sample is taken as one frame of 1024 PCM samples; Info uses this for its average
        /// rate.
        /// </summary>
        private static readonly uint SamplesPerFrame = 1024;

        protected Mp4AudioSampleEntryBox _mp4AudioSampleEntry;
        protected ElementaryStreamDescriptorBox _elementaryStreamDescriptor;

        #region Public Interface

        public FixedPoint SampleRate => _mp4AudioSampleEntry.SampleRate;
        public uint BitsPerSample => _mp4AudioSampleEntry.SampleSize;
        public uint ChannelCount => _mp4AudioSampleEntry.ChannelCount;
        public ElementaryStreamDescriptor StreamDescriptor => _elementaryStreamDescriptor.ElementaryStreamDescriptor;


        public AudioTrack(TrackBox track, DateTime startTime)
            : base(track, startTime)
        {
            // Relies on the base constructor having set _sampleDescription.
            _mp4AudioSampleEntry = _sampleDescription.Child<Mp4AudioSampleEntryBox>();
            _elementaryStreamDescriptor = _mp4AudioSampleEntry.Child<ElementaryStreamDescriptorBox>();
        }

        /// <summary>
        /// One frame per sample, so the frame index is the sample index; past the end it is
        /// SampleCount.
        /// </summary>
        public ulong ClosestFrameIndex(DateTime time) => ClosestSampleIndex(time);

        /// <summary>
        /// Average rate example: 430 samples over 10 s gives 1024 × 430 / 10 = 44032 Hz.
        /// </summary>
        public override string Info() => $"\tSample rate: {SamplesPerFrame * SampleCount / TrackDuration.TotalSeconds:f0} Hz (Average based on track duration)\n" +
            $"\tSample rate: {_mp4AudioSampleEntry.SampleRate.ValueDouble} Hz (Based on audio sample entry)\n" +
            $"\tSample size: {_mp4AudioSampleEntry.SampleSize} bit\n" +
            $"\tChannel count: {_mp4AudioSampleEntry.ChannelCount}\n" +
            base.Info();
        #endregion
    }
}
