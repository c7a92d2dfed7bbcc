/*
 * Each reader reads an exact byte count into a new array and decodes it with BinaryPrimitives. The
 * writer encodes into a four-byte buffer and then writes it whole.
 */
using System.Buffers.Binary;
using System.IO;

namespace Mp4Parser.Boxes
{
    /// <summary>
    /// Big-endian reading and writing of MP4 fields.
    /// </summary>
    public static class StreamExtensions
    {
        public static byte[] ReadBytes(this Stream stream, int count)
        {
            var buffer = new byte[count];
            // ReadExactly throws EndOfStreamException when the stream ends first, so a short read
            // never yields a partly filled buffer.
            stream.ReadExactly(buffer, 0, count);
            return buffer;
        }

        public static ushort ReadBEUInt16(this Stream stream) => BinaryPrimitives.ReadUInt16BigEndian(stream.ReadBytes(2));

        public static uint ReadBEUInt32(this Stream stream) => BinaryPrimitives.ReadUInt32BigEndian(stream.ReadBytes(4));

        public static void WriteBytes(this Stream stream, byte[] bytes) => stream.Write(bytes, 0, bytes.Length);

        public static void WriteBEUInt32(this Stream stream, uint value)
        {
            var buffer = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(buffer, value);
            stream.WriteBytes(buffer);
        }
    }
}
