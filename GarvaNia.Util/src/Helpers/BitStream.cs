using System;
using System.IO;

namespace GarvaNia.Util.Helpers
{
    /// <summary>
    /// Reads and writes bit fields most significant bit first. Written bits go to the stream as
    /// soon as a byte is complete; a partly written byte stays pending.
    /// </summary>
    public class BitStream
    {
        private readonly Stream _stream;

        private int _readByte;
        private int _readBitsLeft;

        private int _writeByte;
        private int _writeBitCount;

        public BitStream(Stream stream)
        {
            _stream = stream;
        }

        private ulong ReadBit()
        {
            if (_readBitsLeft == 0)
            {
                _readByte = _stream.ReadByte();
                if (_readByte < 0)
                {
                    throw new EndOfStreamException("Bit stream ended");
                }
                _readBitsLeft = 8;
            }

            _readBitsLeft--;
            return (ulong)((_readByte >> _readBitsLeft) & 1);
        }

        /// <summary>
        /// Reads count bits into a byte, sbyte, ushort, uint or bool; e.g. the bits 101 read as 5.
        /// </summary>
        public T ReadBits<T>(int count)
        {
            ulong value = 0;
            for (int i = 0; i < count; i++)
            {
                value = (value << 1) | ReadBit();
            }

            if (typeof(T) == typeof(bool))
            {
                return (T)(object)(value != 0);
            }
            return (T)Convert.ChangeType(value, typeof(T));
        }

        /// <summary>
        /// Writes the low count bits of value.
        /// </summary>
        public void WriteBits(long value, int count)
        {
            for (int i = count - 1; i >= 0; i--)
            {
                _writeByte = (_writeByte << 1) | (int)((value >> i) & 1);
                if (++_writeBitCount == 8)
                {
                    _stream.WriteByte((byte)_writeByte);
                    _writeByte = 0;
                    _writeBitCount = 0;
                }
            }
        }
    }
}
