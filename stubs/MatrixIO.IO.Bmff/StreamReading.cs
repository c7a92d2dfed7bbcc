// Part of the replacement for the MatrixIO.IO.Bmff library: big-endian field reading.
using System.Buffers.Binary;
using System.IO;

namespace MatrixIO.IO.Bmff
{
    internal static class StreamReading
    {
        public static byte[] ReadExactly(this Stream stream, int count)
        {
            var buffer = new byte[count];
            stream.ReadExactly(buffer, 0, count);
            return buffer;
        }

        public static uint ReadUInt32(this Stream stream) => BinaryPrimitives.ReadUInt32BigEndian(stream.ReadExactly(4));

        public static ulong ReadUInt64(this Stream stream) => BinaryPrimitives.ReadUInt64BigEndian(stream.ReadExactly(8));
    }
}
