/*
 * Parses and writes the MPEG-4 Audio AudioSpecificConfig carried as decoder-specific info in an
 * elementary stream descriptor. Load reads the core object type, the sampling frequency (a table
 * index or an escaped 24-bit value) and the channel configuration. It then handles explicit SBR/PS
 * signalling and rejects types it cannot parse. The result lands in public fields that Save writes
 * back in the same bit order, and that the ADTS header writer reads. The small Read/Write helpers
 * each consume or emit exactly one field, so the order of calls in Load and Save is the bit
 * layout.
 */
using Serilog;
using System;
using System.IO;
using GarvaNia.Util.Helpers;

namespace Mp4Parser.ElementaryStream
{
    /// <summary>
    /// Abstract base for decoder-specific payloads; DecoderConfigDescriptor keeps its loaded
    /// payload through this type.
    /// </summary>
    [DescriptorAttribute(DescriptorTag.Abstract)]
    public abstract class DecoderSpecificInfo : Descriptor
    {
    }

    [DescriptorAttribute(DescriptorTag.Decoder_Specific_Info)]
    public class AudioSpecificConfig : DecoderSpecificInfo
    {
        /// <summary>
        /// After Load this is the core coder type, even when the stream first signalled SBR or PS.
        /// </summary>
        public AudioObjectType ObjectType;
        /// <summary>
        /// Either looked up from SamplingFrequencies by the index or, for the escape index, the
        /// explicit 24-bit value read from the stream.
        /// </summary>
        public uint SamplingFrequency;
        public SamplingFrequencyIndex SamplingFrequencyIndex;
        public AudioChannelConfiguration ChannelConfiguration;

        /// <summary>
        /// -1 means not signalled, 1 means present; Load resets both to -1 before any extension
        /// parsing.
        /// </summary>
        public sbyte ExtensionPresentFlagSBR;
        public sbyte ExtensionPresentFlagPS;
        /// <summary>
        /// Describes the SBR layer; when no SBR or PS is signalled, Load leaves it at Null, with
        /// frequency 0 and channel configuration Custom.
        /// </summary>
        public AudioObjectType ExtensionObjectType;
        public uint ExtensionSamplingFrequency;
        public SamplingFrequencyIndex ExtensionSamplingFrequencyIndex;
        public AudioChannelConfiguration ExtensionChannelConfiguration;

        /// <summary>
        /// Indexed by the 4-bit sampling frequency index; for example index 3 gives 48000 and index
        /// 4 gives 44100.
        /// </summary>
        private static readonly uint[] SamplingFrequencies = new uint[] { 96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350 };

        /// <summary>
        /// Load uses this to reject error-resilient core types after the object type check.
        /// </summary>
        public static bool IsErrorResilient(AudioObjectType objectType)
        {
            switch (objectType)
            {
                case AudioObjectType.ER_AAC_LC:
                case AudioObjectType.ER_AAC_LTP:
                case AudioObjectType.ER_AAC_Scalable:
                case AudioObjectType.ER_TwinVQ:
                case AudioObjectType.ER_BSAC:
                case AudioObjectType.ER_AAC_LD:
                case AudioObjectType.ER_CELP:
                case AudioObjectType.ER_HVXC:
                case AudioObjectType.ER_HILN:
                case AudioObjectType.ER_Parametric:
                case AudioObjectType.ER_AAC_ELD:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A 5-bit type with 31 as escape: the real type is 32 plus a following 6-bit value, so 31
        /// then 10 gives 42.
        /// </summary>
        private static AudioObjectType ReadAudioObjectType(BitStream stream)
        {
            // ISO/IEC 14496-3: 1.6.2.1
            byte type = stream.ReadBits<byte>(5);
            if (type == 31)
            {
                byte extendedType = stream.ReadBits<byte>(6);
                type = (byte)(32 + extendedType);
            }

            // The check covers escaped values too, so an unknown extended type throws
            // NotSupportedException.
            if (!Enum.IsDefined(typeof(AudioObjectType), type))
            {
                throw new NotSupportedException($"Audio object has unknown type {type}");
            }

            return (AudioObjectType)type;
        }

        /// <summary>
        /// Reads exactly 4 bits; an index not defined in the enum throws InvalidDataException.
        /// </summary>
        private static SamplingFrequencyIndex ReadSamplingFrequencyIndex(BitStream stream)
        {
            // ISO/IEC 14496-3: 1.6.3.4
            byte type = stream.ReadBits<byte>(4);
            if (!Enum.IsDefined(typeof(SamplingFrequencyIndex), type))
            {
                throw new InvalidDataException($"Audio specific configuration has invalid sampling frequency index {type}");
            }

            return (SamplingFrequencyIndex)type;
        }

        /// <summary>
        /// Reads 24 more bits only for the escape index; otherwise it consumes nothing and uses the
        /// table.
        /// </summary>
        private static uint ReadSamplingFrequency(BitStream stream, SamplingFrequencyIndex samplingFrequencyIndex)
        {
            if (samplingFrequencyIndex == SamplingFrequencyIndex.Escape)
            {
                return stream.ReadBits<uint>(24);
            }

            return SamplingFrequencies[(byte)samplingFrequencyIndex];
        }

        /// <summary>
        /// Reads a 4-bit channel configuration and throws NotSupportedException for values the enum
        /// does not define.
        /// </summary>
        private static AudioChannelConfiguration ReadChannelConfiguration(BitStream stream)
        {
            // ISO/IEC 14496-3: 1.6.3.4
            byte type = stream.ReadBits<byte>(4);
            if (!Enum.IsDefined(typeof(AudioChannelConfiguration), type))
            {
                throw new NotSupportedException($"Audio channel configuration has unknown type {type}");
            }

            return (AudioChannelConfiguration)type;
        }

        /// <summary>
        /// Mirror of the two read helpers: 4 index bits, plus 24 frequency bits only when the index
        /// is the escape.
        /// </summary>
        private static void WriteSamplingFrequency(BitStream stream, SamplingFrequencyIndex samplingFrequencyIndex, uint samplingFrequency)
        {
            stream.WriteBits((byte)samplingFrequencyIndex, 4);
            if (samplingFrequencyIndex == SamplingFrequencyIndex.Escape)
            {
                stream.WriteBits(samplingFrequency, 24);
            }
        }

        private ulong BitsToDecode(BitStream stream)
        {
            // BitsToDecode is a member function of class BitStream in libAAC/src/bit_st.cpp. It seems like it always returns 0.
            // By not know the details, we can't port it faithfully.
            return 0;
        }

        /// <summary>
        /// Each read moves the bit position forward, so the order of steps must match the
        /// AudioSpecificConfig layout; reordering would misread every later field.
        /// </summary>
        public override void Load(BitStream stream)
        {
            base.Load(stream);

            // ISO/IEC 14496-3: Table 1.16
            ObjectType = ReadAudioObjectType(stream);
            SamplingFrequencyIndex = ReadSamplingFrequencyIndex(stream);
            SamplingFrequency = ReadSamplingFrequency(stream, SamplingFrequencyIndex);
            ChannelConfiguration = ReadChannelConfiguration(stream);

            // As far as I can tell, libAAC only supports the predefined channel configurations
            // See AACDecoderConfig::setAudioSpecificConfig() in libAAC/AACDecoder.cpp
            if (ChannelConfiguration == AudioChannelConfiguration.Custom)
            {
                // Configuration 0 needs an in-band channel layout, which is not parsed, so a
                // loaded config always has a predefined channel configuration.
                throw new NotSupportedException("Custom audio channel configurations are currently not supported");
            }

            ExtensionPresentFlagSBR = -1;
            ExtensionPresentFlagPS = -1;

            ExtensionObjectType = AudioObjectType.Null;
            ExtensionSamplingFrequency = 0;
            ExtensionChannelConfiguration = AudioChannelConfiguration.Custom;
            // Explicit signalling puts SBR or PS first, then the extension frequency, then the
            // core type. For example type 5, index 3, type 2 gives ExtensionObjectType SBR at
            // 48000 Hz with ObjectType AAC LC.
            if (ObjectType == AudioObjectType.SBR || ObjectType == AudioObjectType.PS)
            {
                ExtensionObjectType = AudioObjectType.SBR;
                ExtensionPresentFlagSBR = 1;
                // PS is carried on top of SBR, so both flags are set for PS.
                if (ObjectType == AudioObjectType.PS)
                {
                    ExtensionPresentFlagPS = 1;
                }

                ExtensionSamplingFrequencyIndex = ReadSamplingFrequencyIndex(stream);
                ExtensionSamplingFrequency = ReadSamplingFrequency(stream, ExtensionSamplingFrequencyIndex);

                ObjectType = ReadAudioObjectType(stream);
                // An ER BSAC core carries its own extension channel configuration at this point.
                if (ObjectType == AudioObjectType.ER_BSAC)
                {
                    ExtensionChannelConfiguration = ReadChannelConfiguration(stream);
                }
            }

            // Only these general-audio core types pass; any other type, including a leftover SBR
            // or PS, throws here.
            switch (ObjectType)
            {
                // @formatter:off
                case AudioObjectType.AAC_Main:
                case AudioObjectType.AAC_LC:
                case AudioObjectType.AAC_SSR:
                case AudioObjectType.AAC_LTP:
                case AudioObjectType.AAC_Scalable:
                case AudioObjectType.TwinVQ:
                case AudioObjectType.ER_AAC_LC:
                case AudioObjectType.ER_AAC_LTP:
                case AudioObjectType.ER_AAC_Scalable:
                case AudioObjectType.ER_TwinVQ:
                case AudioObjectType.ER_BSAC:
                case AudioObjectType.ER_AAC_LD:
                // @formatter:on
                {
                    break;
                }
                default:
                {
                    throw new NotSupportedException($"Parsing the audio specific configuration of audio object type {ObjectType} is currently not supported");
                }
            }

            // From here on, handles various "sync extension types" as defined in MPEG-4 Audio (ISO/IEC 14496-3)
            // There is a lot of lookahead involved and without a clear specification, the code is barely understandable.
            // The code is adapted from the FAAD2 C library project (http://faac.sourceforge.net/, libfaad/specrec.c)
            //
            // a) Error Resilient syncExtensionType
            if (IsErrorResilient(ObjectType))
            {
                // The code we observed does not include this
                // See https://github.com/axiomatic-systems/Bento4/blob/master/Source/C%2B%2B/Codecs/Ap4Mpeg4AudioParser.cpp at line 255
                throw new NotSupportedException($"Parsing error resilient audio object type {ObjectType} is currently not supported");
            }

            // b) Backwards compatible syncExtensionType
            // try to read sbr and ps extension
            const ushort SyncExtensionType = 0x2B7;
            if (ExtensionObjectType != AudioObjectType.SBR && BitsToDecode(stream) >= 16)
            {
                // 0x2B7 is the sync word that marks a backward-compatible extension; the 11 bits
                // are consumed whether or not they match.
                if (stream.ReadBits<ushort>(11) == SyncExtensionType)
                {
                    ExtensionObjectType = ReadAudioObjectType(stream);
                    if (ExtensionObjectType == AudioObjectType.SBR)
                    {
                        // A one-bit read yields 0 or 1, replacing the -1 default.
                        ExtensionPresentFlagSBR = stream.ReadBits<sbyte>(1);
                        if (ExtensionPresentFlagSBR == 1)
                        {
                            ExtensionSamplingFrequencyIndex = ReadSamplingFrequencyIndex(stream);
                            ExtensionSamplingFrequency = ReadSamplingFrequency(stream, ExtensionSamplingFrequencyIndex);

                            const ushort PSSyncExtensionType = 0x548;
                            // 0x548 is the second sync word that announces the PS flag.
                            if (BitsToDecode(stream) >= 12 && stream.ReadBits<ushort>(11) == PSSyncExtensionType)
                            {
                                ExtensionPresentFlagPS = stream.ReadBits<sbyte>(1);
                            }
                        }
                    }

                    if (ExtensionObjectType == AudioObjectType.ER_BSAC)
                    {
                        ExtensionPresentFlagSBR = stream.ReadBits<sbyte>(1);
                        if (ExtensionPresentFlagSBR == 1)
                        {
                            ExtensionSamplingFrequencyIndex = ReadSamplingFrequencyIndex(stream);
                            ExtensionSamplingFrequency = ReadSamplingFrequency(stream, ExtensionSamplingFrequencyIndex);
                        }
                        ExtensionChannelConfiguration = ReadChannelConfiguration(stream);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the fields Load reads, in its order, then the three GASpecificConfig flags Load
        /// skips as zero (1024-sample frames, no core coder, no extension) and zero bits up to the
        /// next byte.
        /// </summary>
        public override void Save(BitStream stream)
        {
            base.Save(stream);
            // The explicit layout is written whenever an SBR extension type is set; Load sets it
            // that way when the stream began with SBR or PS.
            bool explicitSbr = ExtensionObjectType == AudioObjectType.SBR;
            // The first type written is the core type, or PS or SBR in the explicit layout, so
            // Load sees the same branch when it reads the bits back.
            var signalledType = !explicitSbr ? ObjectType : ExtensionPresentFlagPS == 1 ? AudioObjectType.PS : AudioObjectType.SBR;
            stream.WriteBits((byte)signalledType, 5);
            WriteSamplingFrequency(stream, SamplingFrequencyIndex, SamplingFrequency);
            stream.WriteBits((byte)ChannelConfiguration, 4);
            // In the explicit layout the extension frequency comes before the core type, matching
            // Load's read order.
            if (explicitSbr)
            {
                WriteSamplingFrequency(stream, ExtensionSamplingFrequencyIndex, ExtensionSamplingFrequency);
                stream.WriteBits((byte)ObjectType, 5);
            }
            // Without escapes the plain layout is 5+4+4 = 13 bits plus 3 = 16 bits, and the
            // explicit one is 13+4+5 = 22 bits plus 10 = 32 bits. Each escape adds 24 bits, a
            // whole number of bytes, so the total stays byte-aligned.
            stream.WriteBits(0, explicitSbr ? 10 : 3);
        }
    }
}
