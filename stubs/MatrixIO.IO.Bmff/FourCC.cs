// Part of the replacement for the MatrixIO.IO.Bmff library.
using System;
using System.Text;

namespace MatrixIO.IO.Bmff
{
    /// <summary>
    /// A box or handler type of four ASCII characters, e.g. "vide".
    /// </summary>
    public struct FourCC : IEquatable<FourCC>
    {
        private readonly uint _value;

        public FourCC(uint value)
        {
            _value = value;
        }

        public FourCC(string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            if (bytes.Length != 4)
            {
                throw new ArgumentException($"'{text}' is not four characters", nameof(text));
            }
            _value = (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        }

        public override string ToString() => Encoding.ASCII.GetString(new[] { (byte)(_value >> 24), (byte)(_value >> 16), (byte)(_value >> 8), (byte)_value });

        public bool Equals(FourCC other) => _value == other._value;

        public override bool Equals(object obj) => obj is FourCC other && Equals(other);

        public override int GetHashCode() => (int)_value;

        public static bool operator ==(FourCC a, FourCC b) => a.Equals(b);

        public static bool operator !=(FourCC a, FourCC b) => !a.Equals(b);
    }
}
