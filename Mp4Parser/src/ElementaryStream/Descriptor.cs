using System;
using System.IO;
using System.Reflection;
using GarvaNia.Util.Helpers;

namespace Mp4Parser.ElementaryStream
{
    /// <summary>
    /// Names the tag a descriptor class is read for.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DescriptorAttribute : Attribute
    {
        public DescriptorTag Tag { get; }

        public DescriptorAttribute(DescriptorTag tag)
        {
            Tag = tag;
        }
    }

    /// <summary>
    /// An MPEG-4 systems descriptor (ISO/IEC 14496-1): an 8-bit tag and an expandable size,
    /// followed by the fields its class reads.
    /// </summary>
    public abstract class Descriptor
    {
        public DescriptorTag Tag;
        public uint Size;

        /// <summary>
        /// Reads a descriptor of type T; its tag must be the one T's attribute names.
        /// </summary>
        public static T Load<T>(BitStream stream) where T : Descriptor, new()
        {
            var descriptor = new T();
            descriptor.Load(stream);
            var expected = typeof(T).GetCustomAttribute<DescriptorAttribute>().Tag;
            if (descriptor.Tag != expected)
            {
                throw new InvalidDataException($"Expected descriptor {expected}, found tag {descriptor.Tag}");
            }
            return descriptor;
        }

        /// <summary>
        /// Reads the tag and the size, whose bytes carry 7 bits each while their top bit is set,
        /// e.g. 0x80 0x80 0x80 0x22 is 34.
        /// </summary>
        public virtual void Load(BitStream stream)
        {
            Tag = (DescriptorTag)stream.ReadBits<byte>(8);
            Size = 0;
            bool more = true;
            for (int i = 0; i < 4 && more; i++)
            {
                more = stream.ReadBits<bool>(1);
                Size = (Size << 7) | stream.ReadBits<byte>(7);
            }
        }

        /// <summary>
        /// Writes the tag and the size in four bytes of the expandable form.
        /// </summary>
        public virtual void Save(BitStream stream)
        {
            stream.WriteBits((byte)Tag, 8);
            for (int shift = 21; shift > 0; shift -= 7)
            {
                stream.WriteBits(0x80 | ((Size >> shift) & 0x7F), 8);
            }
            stream.WriteBits(Size & 0x7F, 8);
        }
    }

    public enum DescriptorTag : byte
    {
        Abstract = 0x00,
        Object_Descriptor = 0x01,
        Initial_Object_Descriptor = 0x02,
        Elementary_Stream = 0x03,
        Decoder_Configuration = 0x04,
        Decoder_Specific_Info = 0x05,
        SL_Configuration = 0x06
    }
}
