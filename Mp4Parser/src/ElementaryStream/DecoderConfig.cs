/*
 * Reads and writes the MPEG-4 DecoderConfigDescriptor: 13 bytes of fixed fields (8+6+1+1+24+32+32
 * bits) followed by a nested decoder-specific payload. Load reads every fixed field first, then
 * checks object type, stream type and the reserved bit, and loads an AudioSpecificConfig for
 * MPEG-4 audio, the one object type it accepts. Save writes the same fields with the reserved bit
 * set and hands off to the payload's own Save.
 */
using System;
using System.IO;
using GarvaNia.Util.Helpers;

namespace Mp4Parser.ElementaryStream
{
    [DescriptorAttribute(DescriptorTag.Decoder_Specific_Info)]
    public class DecoderConfigJPEG : DecoderSpecificInfo
    {
        public ushort HeaderLength;
        public ushort DensityX;
        public ushort DensityY;
        public byte NumComponents;
    }

    [DescriptorAttribute(DescriptorTag.Decoder_Configuration)]
    public class DecoderConfigDescriptor : Descriptor
    {
        public ObjectType ObjectType;
        public StreamType StreamType;
        public bool UpStream;
        public uint DecodingBufferSize;
        public uint MaximumBitrate;
        public uint AverageBitRate;
        public DecoderSpecificInfo DecoderSpecificInfo;

        public override void Load(BitStream stream)
        {
            base.Load(stream);

            // Every fixed field is read in wire order before any check, so the bit position
            // advances exactly 104 bits.
            byte objectType = stream.ReadBits<byte>(8);
            byte streamType = stream.ReadBits<byte>(6);
            UpStream = stream.ReadBits<bool>(1);
            // The reserved bit must be 1; Save always writes 1 in its place.
            bool reserved = stream.ReadBits<bool>(1);
            DecodingBufferSize = stream.ReadBits<uint>(24);
            MaximumBitrate = stream.ReadBits<uint>(32);
            AverageBitRate = stream.ReadBits<uint>(32);

            if (!Enum.IsDefined(typeof(ObjectType), objectType))
            {
                throw new NotSupportedException($"Decoder config specifies unknown object type {objectType}");
            }

            ObjectType = (ObjectType)objectType;

            if (!Enum.IsDefined(typeof(StreamType), streamType))
            {
                throw new NotSupportedException($"Decoder config specifies unknown stream type {streamType}");
            }

            StreamType = (StreamType)streamType;

            if (!reserved)
            {
                throw new InvalidDataException("Unexpected value for reserved bit");
            }

            // Any other object type throws, so after a successful Load the payload is always an
            // AudioSpecificConfig.
            if (ObjectType == ObjectType.ISO_14496_3_Audio)
            {
                DecoderSpecificInfo = Load<AudioSpecificConfig>(stream);
            }
            else
            {
                throw new NotSupportedException($"Unable to parse decoder specfic information for object type {ObjectType}, and stream type {StreamType}");
            }
        }

        public override void Save(BitStream stream)
        {
            base.Save(stream);
            stream.WriteBits((byte)ObjectType, 8);
            stream.WriteBits((byte)StreamType, 6);
            stream.WriteBits(UpStream ? 1 : 0, 1);
            stream.WriteBits(1, 1);
            stream.WriteBits(DecodingBufferSize, 24);
            stream.WriteBits(MaximumBitrate, 32);
            stream.WriteBits(AverageBitRate, 32);
            // DecoderSpecificInfo must be set, because Save calls it directly with no null check.
            DecoderSpecificInfo.Save(stream);
        }
    }
}
