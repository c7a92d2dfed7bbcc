// Plain stand-in for the recording server's metadata types: a metadata stream with navigational
// data, written as XML.
using System.IO;
using System.Xml.Serialization;

namespace VideoOS.Platform.Metadata
{
    public class NavigationalData
    {
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public double? Speed { get; set; }
    }

    public class MetadataStream
    {
        public NavigationalData NavigationalData { get; set; }
    }

    public class MetadataSerializer
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(MetadataStream));

        public void WriteMetadataXml(Stream stream, MetadataStream metadataStream) => Serializer.Serialize(stream, metadataStream);
    }
}
