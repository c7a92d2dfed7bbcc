/*
 * Builds the 7-byte ADTS header that goes in front of one raw AAC frame, taking profile, sampling
 * frequency index and channel configuration from an AudioSpecificConfig. WriteHeader checks every
 * value against the width of its ADTS field and the total frame length before it writes any bit.
 * It then writes the fifteen fields in their fixed ADTS order, 56 bits in all. Fixed header values
 * come from the static fields, and the caller writes the raw frame bytes after the header.
 */
using System.IO;
using GarvaNia.Util.Helpers;
using Serilog;

namespace Mp4Parser.ElementaryStream
{
    public static class Adts
    {
        /// <summary>
        /// Equals the 56 bits WriteHeader writes when no CRC follows, and counts toward
        /// aac_frame_length.
        /// </summary>
        private static readonly byte HeaderSize = 7;
        /// <summary>
        /// Only added to the frame length when ProtectionAbsent is 0; the CRC bytes themselves are
        /// not written here.
        /// </summary>
        private static readonly byte ErrorCheckSize = 2;

        // From http://wiki.multimedia.cx/index.php?title=ADTS
        private static readonly int Syncword = 0xFFF;
        private static readonly byte Id = 0;                // MPEG-4
        private static readonly byte Layer = 0;
        /// <summary>
        /// 1 means no CRC follows the header, so the frame length is header plus payload only.
        /// </summary>
        private static readonly byte ProtectionAbsent = 1;
        private static readonly byte PrivateBit = 0;
        private static readonly byte OriginalCopy = 0;
        private static readonly byte Home = 0;
        private static readonly byte CopyrightIdBit = 0;
        private static readonly byte CopyrightIdStart = 0;
        /// <summary>
        /// All ones in the 11-bit field, the ADTS value for a variable bit rate stream.
        /// </summary>
        private static readonly short BufferFullness = 0x7FF;
        private static readonly byte RawDataBlocks = 0;     // raw_data_block_count = RawDataBlocks + 1

        /// <summary>
        /// rawFrameSize is the payload length without the header; every check runs before the first
        /// WriteBits, so a rejected config leaves no bits behind.
        /// </summary>
        public static void WriteHeader(Stream stream, uint rawFrameSize, AudioSpecificConfig config)
        {
            BitStream bitStream = new BitStream(stream);

            // Translate parameters from AudioSpecificConfig into ADTS syntax, reference:
            // http://wiki.multimedia.cx/index.php?title=ADTS
            //
            // | ADTS Header                               | AudioSpecificConfig
            // --------------------------------------------|----------------------
            // | AAC                                       | audioObjectType
            // | Profile          Audio object type - 1    |
            // |   Main           aac_main                 |
            // |   Low Complexity aac_lc                   |
            // |   Scalable       aac_ssr                  |
            // |   -              aac_ltp                  |

            long profile = (byte)config.ObjectType - 1;
            // The 2-bit profile field only holds object types 1 to 4; for example AAC LC, object
            // type 2, becomes profile 1.
            if (profile > 3)
            {
                throw new InvalidDataException($"ADTS conversion not possible for audio object type {config.ObjectType}");
            }

            // | Sampling frequency   samplingFrequencyIndex
            // --------------------------------------------

            byte samplingFrequencyIndex = (byte)config.SamplingFrequencyIndex;
            // The escape index needs an explicit 24-bit frequency, and ADTS has no field for one.
            if (samplingFrequencyIndex == (byte)SamplingFrequencyIndex.Escape)
            {
                throw new InvalidDataException($"ADTS conversion not possible for custom audio sampling frequency ({config.SamplingFrequency} Hz)");
            }

            // | Channel configuration    channelConfiguration
            // --------------------------------------------
            byte channelConfiguration = (byte)config.ChannelConfiguration;
            // The ADTS field is 3 bits wide, so values above 7 cannot be stored; 0 still passes
            // but only with a warning.
            if (channelConfiguration > 7)
            {
                throw new InvalidDataException($"ADTS conversion not possible for audio channel configuration {config.ChannelConfiguration}");
            }
            if (channelConfiguration == 0)
            {
                Log.Warning("ADTS conversion may fail for custom audio channel configurations. Check this condition.");
            }

            // | -                   extensionFlag
            // --------------------------------------------
            if (config.ExtensionPresentFlagPS != -1 || config.ExtensionPresentFlagSBR != -1)
            {
                // Load sets both flags to -1 when no SBR or PS is signalled; any other value means
                // an extension the ADTS header cannot describe.
                throw new InvalidDataException("ADTS converion not possible for AAC streams that have extensions enabled");
            }

            // | Length  of the AAC frame including header
            // --------------------------------------------
            uint aacFrameLength = HeaderSize + rawFrameSize;
            // Never true while ProtectionAbsent is 1.
            if (ProtectionAbsent == 0)
            {
                aacFrameLength += ErrorCheckSize;
            }
            // aac_frame_length is 13 bits, at most 8191; for example a 8185-byte payload gives
            // 8192 and is rejected.
            if (aacFrameLength > 0x1FFF)
            {
                throw new InvalidDataException("ADTS frame size exceeded maximum");
            }

            // The field order and widths must follow the ADTS layout exactly; changing either
            // shifts every later field.
            bitStream.WriteBits(Syncword, 12);
            bitStream.WriteBits(Id, 1);
            bitStream.WriteBits(Layer, 2);          // Is technically part of Syncword
            bitStream.WriteBits(ProtectionAbsent, 1);
            bitStream.WriteBits(profile, 2);        // aka audioObjectType - 1
            bitStream.WriteBits(samplingFrequencyIndex, 4);
            bitStream.WriteBits(PrivateBit, 1);
            bitStream.WriteBits(channelConfiguration, 3);
            bitStream.WriteBits(OriginalCopy, 1);
            bitStream.WriteBits(Home, 1);

            // From here on, the fields are the ones ADTS allows to change from frame to frame,
            // including the frame length.
            bitStream.WriteBits(CopyrightIdBit, 1);
            bitStream.WriteBits(CopyrightIdStart, 1);
            bitStream.WriteBits(aacFrameLength, 13);
            bitStream.WriteBits(BufferFullness, 11);
            bitStream.WriteBits(RawDataBlocks, 2);
        }
    }
}
