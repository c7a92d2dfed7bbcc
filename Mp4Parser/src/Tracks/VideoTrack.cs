/*
 * Video track for AVC streams that lists sync (key) frames as zero-based sample indices, sorted by
 * the sync sample table or covering every sample. Each GOP runs from one sync frame to the sample
 * before the next one. The GOP methods map between sample and GOP indices with binary searches
 * over that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MatrixIO.IO.Bmff;
using MatrixIO.IO.Bmff.Boxes;
using Mp4Parser.Boxes;

namespace Mp4Parser.Tracks
{
    public class VideoTrack : Track
    {
        protected AvcSampleEntryBox _avcSampleEntry;
        protected AvcConfigurationBox _avcConfiguration;
        protected List<uint> _syncFrames;

        #region Public Properties

        /// <summary>
        /// SPS and PPS parameter sets come straight from the AVC configuration box.
        /// </summary>
        public List<byte[]> SpsList => _avcConfiguration.Sps;
        public List<byte[]> PpsList => _avcConfiguration.Pps;
        #endregion

        public VideoTrack(TrackBox track, DateTime startTime)
            : base(track, startTime)
        {
            _avcSampleEntry = _sampleDescription.Child<AvcSampleEntryBox>();
            _avcConfiguration = _avcSampleEntry.Child<AvcConfigurationBox>();

            SyncSampleBox syncSample = _sampleTable.Child<SyncSampleBox>();
            // Without a sync sample table every sample is a sync frame.
            if (syncSample == null)
            {
                // Lists every index from 0 to SampleCount - 1.
                _syncFrames = Enumerable.Range(0, (int)SampleCount).Select(i => (uint)i).ToList();
            }
            else
            {
                _syncFrames = new List<uint>(syncSample.EntryCount);
                foreach (SyncSampleBox.SyncSampleEntry entry in syncSample.Entries)
                {
                    // Sync sample numbers are 1-based, so entry 1 becomes sample 0.
                    _syncFrames.Add(entry.SampleNumber - 1);
                }
            }

            // With sample 0 as a sync frame, every sample belongs to some GOP, so GopIndex never
            // steps before GOP 0.
            if (_syncFrames[0] != 0)
            {
                throw new ApplicationException("Video has an invalid format; The first frame is not an I-frame");
            }
        }

        public int GopCount => _syncFrames.Count;

        /// <summary>
        /// A time past the end gives SampleCount, which GopIndex maps to the last GOP.
        /// </summary>
        public uint ClosestGopIndex(DateTime time) => GopIndex((uint)ClosestSampleIndex(time));

        /// <summary>
        /// A miss returns the GOP whose sync frame comes before the sample; with sync frames [0,
        /// 30, 60], sample 45 gives ~2 - 1 = 1 and sample 30 gives 1.
        /// </summary>
        public uint GopIndex(uint sampleIndex)
        {
            int result = _syncFrames.BinarySearch(sampleIndex);
            if (result < 0)
            {
                return (uint)(~result - 1);
            }

            return (uint)result;
        }

        public uint SampleIndexMin(int gopIndex) => _syncFrames[gopIndex];

        /// <summary>
        /// With sync frames [0, 30, 60] and 90 samples, GOP 1 ends at 59 and GOP 2 ends at 89.
        /// </summary>
        public uint SampleIndexMax(int gopIndex)
        {
            // Return last sample index if this is the last GOP in the recording
            if (gopIndex >= GopCount - 1)
            {
                return SampleCount - 1;
            }

            // Return the first sample of the next GOP minus 1
            return _syncFrames[gopIndex + 1] - 1;
        }

        /// <summary>
        /// Out-of-range indices give 0; otherwise the result counts both ends, so GOP 0 above has
        /// 30 samples.
        /// </summary>
        public uint GopSize(int gopIndex)
        {
            if (gopIndex < 0 || gopIndex >= GopCount)
            {
                return 0;
            }

            return SampleIndexMax(gopIndex) - SampleIndexMin(gopIndex) + 1;
        }

        /// <summary>
        /// A sample is a sync frame only if it appears in the list exactly.
        /// </summary>
        public bool IsSyncFrame(uint sampleIndex) => _syncFrames.BinarySearch(sampleIndex) >= 0;

        /// <summary>
        /// Average example: 900 samples over 30 s gives 30.00 fps.
        /// </summary>
        public override string Info() => $"\tPicture Size: {_avcSampleEntry.Width} x {_avcSampleEntry.Height}\n" +
            $"\tFrame rate: {SampleCount / TrackDuration.TotalSeconds:f2} fps (Average based on track duration)\n" +
            $"\tNumber of GOPs: {GopCount}\n" +
            base.Info();
    }
}
