/*
 * Holds the current block's index, its inclusive file byte range and its fetched bytes.
 */
namespace GarvaNia.PlaybackSessions
{
    public class PlaybackSessionBlock
    {
        public int Index;

        public long OffsetMin;
        public long OffsetMax;

        public byte[] Buffer;
    }
}
