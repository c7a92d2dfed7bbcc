using System;
using System.Collections.Generic;
using MatrixIO.IO.Bmff;
using MatrixIO.IO.Bmff.Boxes;
using Mp4Parser.Boxes;

namespace Mp4Parser.Tracks
{
    public class Track
    {
        protected TrackHeaderBox _trackHeader;
        protected MediaBox _media;
        protected MediaHeaderBox _mediaHeader;
        protected MediaInformationBox _mediaInfo;
        protected HandlerBox _handler;
        protected SampleTableBox _sampleTable;
        protected SampleDescriptionBox _sampleDescription;
        protected TimeToSampleBox _timeToSample;
        protected SampleSizeBox _sampleSize;
        protected SampleToChunkBox _sampleToChunk;
        protected ChunkOffsetBox _chunkOffset;

        protected uint _groupCount;
        protected uint _chunkCount;
        protected List<ulong> _sampleTime;

        #region Public Properties

        public uint SampleCount { get; }
        public TimeSpan TrackDuration { get; }
        public DateTime TrackStartTime { get; }
        public DateTime TrackStopTime => TrackStartTime + TrackDuration;
        #endregion

        protected Track(TrackBox track, DateTime startTime = new DateTime())
        {
            _trackHeader = track.Child<TrackHeaderBox>();
            _media = track.Child<MediaBox>();
            _mediaHeader = _media.Child<MediaHeaderBox>();
            _mediaInfo = _media.Child<MediaInformationBox>();
            _handler = _media.Child<HandlerBox>();
            _sampleTable = _mediaInfo.Child<SampleTableBox>();
            _sampleDescription = _sampleTable.Child<SampleDescriptionBox>();
            _timeToSample = _sampleTable.Child<TimeToSampleBox>();
            _sampleSize = _sampleTable.Child<SampleSizeBox>();
            _sampleToChunk = _sampleTable.Child<SampleToChunkBox>();
            _chunkOffset = _sampleTable.Child<ChunkOffsetBox>();

            SampleCount = _sampleSize.EntryCount;
            TrackDuration = TimeSpan.FromSeconds((double)_mediaHeader.Duration / _mediaHeader.TimeScale);
            TrackStartTime = (startTime == new DateTime()) ? _mediaHeader.CreationTime : startTime;

            _sampleTime = new List<ulong>();
            ulong time = 0;
            foreach (TimeToSampleBox.TimeToSampleEntry entry in _timeToSample.Entries)
            {
                for (int i = 0; i < entry.SampleCount && _sampleTime.Count < SampleCount; i++)
                {
                    _sampleTime.Add(time);
                    time += entry.SampleDelta;
                }
            }

            _chunkCount = (uint)_chunkOffset.EntryCount;
            _groupCount = (uint)_sampleToChunk.EntryCount;
        }

        public FourCC Handler() => _handler.HandlerType;

        public virtual string Info() => $"\tTrack Start Time: {TrackStartTime:o}\n" +
                $"\tTrack Stop  Time: {TrackStopTime:o}\n" +
                $"\tTrack Duration: {TrackDuration}\n" +
                $"\tNumber of samples: {SampleCount}\n" +
                $"\tNumber of chunks: {_chunkCount}\n" +
                $"\tNumber of chunk groups: {_groupCount}\n";

        public DateTime SampleTimeAbsolute(long sampleIndex) => TrackStartTime + SampleTimeRelative(sampleIndex);

        public TimeSpan SampleTimeRelative(long sampleIndex) => TimeSpan.FromSeconds((double)SampleTime(sampleIndex) / _mediaHeader.TimeScale);

        public ulong SampleTime(long sampleIndex) => _sampleTime[(int)sampleIndex];

        /// <returns>Sample index or the track sample count if the time stamp is ahead of the last sample in the track</returns>
        public ulong ClosestSampleIndex(DateTime sampleTimeAbsolute) => ClosestSampleIndex(sampleTimeAbsolute - TrackStartTime);

        /// <returns>Sample index or the track sample count if the time stamp is ahead of the last sample in the track</returns>
        public ulong ClosestSampleIndex(TimeSpan sampleTimeRelative)
        {
            // Deal with any negative time.
            if (sampleTimeRelative.Ticks < 0)
            {
                return 0;
            }

            ulong timestamp = (ulong)Math.Floor(sampleTimeRelative.TotalSeconds * _mediaHeader.TimeScale);
            return ClosestSampleIndex(timestamp);
        }

        /// <returns>Sample index or the track sample count if the time stamp is ahead of the last sample in the track</returns>
        public ulong ClosestSampleIndex(ulong sampleTime)
        {
            // Early exit to skip the expensive search
            if (sampleTime > _mediaHeader.Duration)
            {
                return SampleCount;
            }

            // Quick search to quickly see if we have a direct match
            int result = _sampleTime.BinarySearch(sampleTime);
            if (result >= 0)
            {
                return (ulong)result;
            }

            // Find nearest matching sample
            int next = ~result;
            int prev = next - 1;

            // We found the sample at the end of the track
            if (next == SampleCount)
            {
                return SampleCount - 1;
            }

            // Find the index of the previous or next sample, the one closest to the requested index.
            ulong nextDist = _sampleTime[next] - sampleTime;
            ulong prevDist = sampleTime - _sampleTime[prev];
            return (uint)(nextDist < prevDist ? next : prev);
        }

        public long SampleSize(uint sampleIndex) => _sampleSize.Entries[(int)sampleIndex].EntrySize;

        public long SampleOffset(uint sampleIndex)
        {
            // Figure out which chunk and offset the requested sample is in.
            uint group = 0;
            uint currentChunk = 0;
            uint currentSample = 0;

            uint firstSample;
            while (true)
            {
                SampleToChunkBox.SampleToChunkEntry entry = _sampleToChunk.Entries[(int)group];

                // The sample to chunk table is a map, where a group/entry contains all samples up until the one in the next entry.
                // The entries are not repeated entries (i.e. the entries are unique and each adds onto the previous group).
                uint nextChunk = group < _groupCount - 1 ? _sampleToChunk.Entries[(int)group + 1].FirstChunk : _chunkCount + 1;
                nextChunk -= entry.FirstChunk;

                // Check if the requested sample index is inside this mapping.
                uint nSamples = entry.SamplesPerChunk * nextChunk;
                uint sample = sampleIndex - currentSample;
                if (sample < nSamples)
                {
                    uint nChunks = sample / entry.SamplesPerChunk;
                    firstSample = currentSample + (nChunks * entry.SamplesPerChunk);
                    currentChunk += nChunks;

                    break;
                }

                group++;
                currentChunk += nextChunk;
                currentSample += nSamples;
            }

            uint offset = (uint)_chunkOffset.Entries[(int)currentChunk];
            for (uint n = firstSample; n < sampleIndex; n++)
            {
                offset += _sampleSize.Entries[(int)n].EntrySize;
            }

            return offset;
        }

        public ArraySegment<byte> Sample(uint sampleIndex, byte[] data) => new ArraySegment<byte>(data, (int)SampleOffset(sampleIndex), (int)SampleSize(sampleIndex));
    }
}
