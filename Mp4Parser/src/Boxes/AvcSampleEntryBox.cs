using System.IO;
using MatrixIO.IO.Bmff;

namespace Mp4Parser.Boxes
{
    /// <summary>
    /// H.264 visual sample entry ('avc1'): the picture size, then child boxes such as 'avcC'.
    /// </summary>
    [Box("avc1")]
    public class AvcSampleEntryBox : Box
    {
        public ushort Width { get; private set; }
        public ushort Height { get; private set; }

        protected override void LoadFromStream(Stream stream)
        {
            // Sample entry: 6 reserved bytes and the data reference index; visual sample entry:
            // 16 bytes of reserved and pre-defined fields before the width and height, 50 after.
            stream.ReadBytes(24);
            Width = stream.ReadBEUInt16();
            Height = stream.ReadBEUInt16();
            stream.ReadBytes(50);
            LoadChildren(stream);
        }
    }
}
