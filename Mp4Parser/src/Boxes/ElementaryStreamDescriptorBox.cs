using System.IO;
using GarvaNia.Util.Helpers;
using MatrixIO.IO.Bmff;
using Mp4Parser.ElementaryStream;

namespace Mp4Parser.Boxes
{
    /// <summary>
    /// Elementary stream descriptor box ('esds'): version and flags, then an ES descriptor.
    /// </summary>
    [Box("esds")]
    public class ElementaryStreamDescriptorBox : FullBox
    {
        public ElementaryStreamDescriptor ElementaryStreamDescriptor { get; private set; }

        protected override void LoadFromStream(Stream stream)
        {
            base.LoadFromStream(stream);
            ElementaryStreamDescriptor = Descriptor.Load<ElementaryStreamDescriptor>(new BitStream(stream));
        }
    }
}
