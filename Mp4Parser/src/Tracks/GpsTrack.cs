/*
 * Track whose samples are GPS text records; LocationSample cuts a sample out of the file bytes and
 * parses it.
 */
using MatrixIO.IO.Bmff.Boxes;
using System;

namespace Mp4Parser.Tracks
{
    public class GpsTrack : Track
    {
        public GpsTrack(TrackBox track, DateTime startTime)
            : base(track, startTime) { }

        public GpsData LocationSample(uint sampleIndex, byte[] data) => GpsData.ParseRecordingFormat(Sample(sampleIndex, data));
    }
}
