using System.Collections.Generic;
using System.IO;
using MatrixIO.IO.Bmff;

namespace Mp4Parser.Boxes
{
    /// <summary>
    /// AVC decoder configuration record ('avcC'): the sequence and picture parameter sets, each
    /// without a start code or length prefix.
    /// </summary>
    [Box("avcC")]
    public class AvcConfigurationBox : Box
    {
        public List<byte[]> Sps { get; } = new List<byte[]>();
        public List<byte[]> Pps { get; } = new List<byte[]>();

        protected override void LoadFromStream(Stream stream)
        {
            // Version, profile, compatibility, level and the NAL length size.
            stream.ReadBytes(5);
            int spsCount = stream.ReadByte() & 0x1F;
            for (int i = 0; i < spsCount; i++)
            {
                Sps.Add(stream.ReadBytes(stream.ReadBEUInt16()));
            }

            int ppsCount = stream.ReadByte();
            for (int i = 0; i < ppsCount; i++)
            {
                Pps.Add(stream.ReadBytes(stream.ReadBEUInt16()));
            }
        }
    }
}
