/*
 * Byte-valued enums for the codes in MPEG-4 decoder and audio configurations, numbered as in the
 * cited tables. Casting a code to one of them never fails, and a code with no member gives an
 * unnamed value that prints as its number.
 */
namespace Mp4Parser.ElementaryStream
{
    /// <summary>
    /// objectTypeIndication of a decoder configuration (ISO/IEC 14496-1, table 5).
    /// </summary>
    public enum ObjectType : byte
    {
        ISO_14496_2_Visual = 0x20,
        ISO_14496_10_AVC = 0x21,
        ISO_14496_3_Audio = 0x40,
        ISO_13818_7_AAC_Main = 0x66,
        ISO_13818_7_AAC_LC = 0x67,
        ISO_13818_7_AAC_SSR = 0x68,
        ISO_13818_3_Audio = 0x69,
        /// <summary>
        /// 0x6A has no member here, so that code casts to an unnamed value.
        /// </summary>
        ISO_11172_3_Audio = 0x6B,
        ISO_10918_1_JPEG = 0x6C
    }

    /// <summary>
    /// streamType of a decoder configuration (ISO/IEC 14496-1, table 6).
    /// </summary>
    public enum StreamType : byte
    {
        ObjectDescriptor = 0x01,
        ClockReference = 0x02,
        SceneDescription = 0x03,
        Visual = 0x04,
        Audio = 0x05,
        MPEG7 = 0x06,
        IPMP = 0x07,
        OCI = 0x08,
        MPEGJ = 0x09
    }

    /// <summary>
    /// Audio object types (ISO/IEC 14496-3, 1.5.1.1).
    /// </summary>
    public enum AudioObjectType : byte
    {
        /// <summary>
        /// No member exists for 10, 11, 18 or 31, so those codes cast to unnamed values; e.g. 2
        /// gives AAC_LC.
        /// </summary>
        Null = 0,
        AAC_Main = 1,
        AAC_LC = 2,
        AAC_SSR = 3,
        AAC_LTP = 4,
        SBR = 5,
        AAC_Scalable = 6,
        TwinVQ = 7,
        CELP = 8,
        HVXC = 9,
        TTSI = 12,
        Main_Synthetic = 13,
        Wavetable_Synthesis = 14,
        General_MIDI = 15,
        Algorithmic_Synthesis = 16,
        ER_AAC_LC = 17,
        ER_AAC_LTP = 19,
        ER_AAC_Scalable = 20,
        ER_TwinVQ = 21,
        ER_BSAC = 22,
        ER_AAC_LD = 23,
        ER_CELP = 24,
        ER_HVXC = 25,
        ER_HILN = 26,
        ER_Parametric = 27,
        SSC = 28,
        PS = 29,
        MPEG_Surround = 30,
        Layer_1 = 32,
        Layer_2 = 33,
        Layer_3 = 34,
        DST = 35,
        ALS = 36,
        SLS = 37,
        SLS_Non_Core = 38,
        ER_AAC_ELD = 39
    }

    /// <summary>
    /// samplingFrequencyIndex (ISO/IEC 14496-3, 1.6.3.4); Escape means the rate follows in 24 bits.
    /// </summary>
    public enum SamplingFrequencyIndex : byte
    {
        Hz96000 = 0,
        Hz88200 = 1,
        Hz64000 = 2,
        Hz48000 = 3,
        Hz44100 = 4,
        Hz32000 = 5,
        Hz24000 = 6,
        Hz22050 = 7,
        Hz16000 = 8,
        Hz12000 = 9,
        Hz11025 = 10,
        Hz8000 = 11,
        Hz7350 = 12,
        /// <summary>
        /// Indices 13 and 14 have no member; e.g. an index of 4 casts to Hz44100, and 15 casts to
        /// Escape.
        /// </summary>
        Escape = 15
    }

    /// <summary>
    /// channelConfiguration (ISO/IEC 14496-3, 1.6.3.5); Custom means the layout is given elsewhere.
    /// </summary>
    public enum AudioChannelConfiguration : byte
    {
        /// <summary>
        /// Only 0 to 7 have members; e.g. 6 gives FivePointOne, and 8 casts to an unnamed value.
        /// </summary>
        Custom = 0,
        Mono = 1,
        Stereo = 2,
        Three = 3,
        Four = 4,
        Five = 5,
        FivePointOne = 6,
        SevenPointOne = 7
    }
}
