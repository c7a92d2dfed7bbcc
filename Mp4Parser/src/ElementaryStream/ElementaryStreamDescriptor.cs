/*
 * Fills the ES descriptor's fields in stream order. The base Load takes the tag and size, then
 * come the id, three flags and the priority, and each set flag adds its optional field. Last comes
 * the nested decoder configuration, whose tag Descriptor.Load checks.
 */
using GarvaNia.Util.Helpers;

namespace Mp4Parser.ElementaryStream
{
    /// <summary>
    /// ES descriptor (ISO/IEC 14496-1, 7.2.6.5): the stream id, flags and optional fields, then
    /// the decoder configuration.
    /// </summary>
    [DescriptorAttribute(DescriptorTag.Elementary_Stream)]
    public class ElementaryStreamDescriptor : Descriptor
    {
        public ushort ES_ID;
        public bool StreamDependenceFlag;
        public bool UrlFlag;
        public bool OcrStreamFlag;
        public byte StreamPriority;
        public ushort DependsOn_ES_ID;
        public string Url;
        public ushort OCR_ES_ID;
        public DecoderConfigDescriptor DecoderConfigDescriptor;

        public override void Load(BitStream stream)
        {
            base.Load(stream);

            ES_ID = stream.ReadBits<ushort>(16);
            StreamDependenceFlag = stream.ReadBits<bool>(1);
            UrlFlag = stream.ReadBits<bool>(1);
            OcrStreamFlag = stream.ReadBits<bool>(1);
            // The three flags and the priority make one full byte, so the reads after it start on
            // a byte boundary.
            StreamPriority = stream.ReadBits<byte>(5);

            if (StreamDependenceFlag)
            {
                DependsOn_ES_ID = stream.ReadBits<ushort>(16);
            }

            if (UrlFlag)
            {
                // A length byte, then that many bytes, each widened to a char; a length of 0 gives
                // an empty string.
                var url = new char[stream.ReadBits<byte>(8)];
                for (int i = 0; i < url.Length; i++)
                {
                    url[i] = (char)stream.ReadBits<byte>(8);
                }
                Url = new string(url);
            }

            if (OcrStreamFlag)
            {
                OCR_ES_ID = stream.ReadBits<ushort>(16);
            }

            DecoderConfigDescriptor = Load<DecoderConfigDescriptor>(stream);
        }
    }
}
