namespace GarvaNia.Util.Helpers
{
    /// <summary>
    /// Unsigned 16.16 fixed-point number, as in an MP4 audio sample entry's sample rate:
    /// 0xAC440000 is 44100.
    /// </summary>
    public struct FixedPoint
    {
        private readonly uint _raw;

        public FixedPoint(uint raw)
        {
            _raw = raw;
        }

        public double ValueDouble => _raw / 65536.0;

        public uint ValueInteger => _raw >> 16;
    }
}
