using System.IO;
using GarvaNia.Util.Helpers;
using MatrixIO.IO.Bmff;

namespace Mp4Parser.Boxes
{
    /// <summary>
    /// MPEG-4 audio sample entry ('mp4a'): channel count, sample size and rate, then child boxes
    /// such as 'esds'.
    /// </summary>
    [Box("mp4a")]
    public class Mp4AudioSampleEntryBox : Box
    {
        public ushort ChannelCount { get; private set; }
        public ushort SampleSize { get; private set; }
        public FixedPoint SampleRate { get; private set; }

        protected override void LoadFromStream(Stream stream)
        {
            // Sample entry: 6 reserved bytes and the data reference index; audio sample entry:
            // 8 reserved bytes, then the fields, with 4 more reserved bytes before the rate.
            stream.ReadBytes(16);
            ChannelCount = stream.ReadBEUInt16();
            SampleSize = stream.ReadBEUInt16();
            stream.ReadBytes(4);
            SampleRate = new FixedPoint(stream.ReadBEUInt32());
            LoadChildren(stream);
        }
    }
}
