// Part of the replacement for the MatrixIO.IO.Bmff library: the container boxes and the
// sample table boxes that Mp4Parser reads.
using System;
using System.Collections.Generic;
using System.IO;

namespace MatrixIO.IO.Bmff.Boxes
{
    /// <summary>
    /// A box whose payload is only child boxes.
    /// </summary>
    public abstract class ContainerBox : Box
    {
        protected override void LoadFromStream(Stream stream) => LoadChildren(stream);
    }

    [Box("moov")] public class MovieBox : ContainerBox { }
    [Box("trak")] public class TrackBox : ContainerBox { }
    [Box("mdia")] public class MediaBox : ContainerBox { }
    [Box("minf")] public class MediaInformationBox : ContainerBox { }
    [Box("dinf")] public class DataInformationBox : ContainerBox { }
    [Box("stbl")] public class SampleTableBox : ContainerBox { }

    [Box("tkhd")] public class TrackHeaderBox : FullBox { }

    /// <summary>
    /// The sample description: an entry count, then one sample entry box per entry.
    /// </summary>
    [Box("stsd")]
    public class SampleDescriptionBox : FullBox
    {
        protected override void LoadFromStream(Stream stream)
        {
            base.LoadFromStream(stream);
            stream.ReadUInt32();
            LoadChildren(stream);
        }
    }

    [Box("mdhd")]
    public class MediaHeaderBox : FullBox
    {
        private static readonly DateTime Epoch = new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public DateTime CreationTime { get; private set; }
        public uint TimeScale { get; private set; }
        public ulong Duration { get; private set; }

        protected override void LoadFromStream(Stream stream)
        {
            base.LoadFromStream(stream);
            bool wide = Version == 1;
            ulong creationTime = wide ? stream.ReadUInt64() : stream.ReadUInt32();
            _ = wide ? stream.ReadUInt64() : stream.ReadUInt32(); // modification time
            TimeScale = stream.ReadUInt32();
            Duration = wide ? stream.ReadUInt64() : stream.ReadUInt32();
            CreationTime = Epoch.AddSeconds(creationTime);
        }
    }

    [Box("hdlr")]
    public class HandlerBox : FullBox
    {
        public FourCC HandlerType { get; private set; }

        protected override void LoadFromStream(Stream stream)
        {
            base.LoadFromStream(stream);
            stream.ReadUInt32(); // pre_defined
            HandlerType = new FourCC(stream.ReadUInt32());
        }
    }

    /// <summary>
    /// A full box holding a counted list of fixed-size entries.
    /// </summary>
    public abstract class TableBox<TEntry> : FullBox
    {
        public List<TEntry> Entries { get; } = new List<TEntry>();

        public int EntryCount => Entries.Count;

        protected abstract TEntry ReadEntry(Stream stream);

        protected override void LoadFromStream(Stream stream)
        {
            base.LoadFromStream(stream);
            uint count = stream.ReadUInt32();
            for (uint i = 0; i < count; i++)
            {
                Entries.Add(ReadEntry(stream));
            }
        }
    }

    [Box("stts")]
    public class TimeToSampleBox : TableBox<TimeToSampleBox.TimeToSampleEntry>
    {
        public class TimeToSampleEntry
        {
            public uint SampleCount;
            public uint SampleDelta;
        }

        protected override TimeToSampleEntry ReadEntry(Stream stream) => new TimeToSampleEntry { SampleCount = stream.ReadUInt32(), SampleDelta = stream.ReadUInt32() };
    }

    [Box("stsc")]
    public class SampleToChunkBox : TableBox<SampleToChunkBox.SampleToChunkEntry>
    {
        public class SampleToChunkEntry
        {
            public uint FirstChunk;
            public uint SamplesPerChunk;
        }

        protected override SampleToChunkEntry ReadEntry(Stream stream)
        {
            var entry = new SampleToChunkEntry { FirstChunk = stream.ReadUInt32(), SamplesPerChunk = stream.ReadUInt32() };
            stream.ReadUInt32(); // sample description index
            return entry;
        }
    }

    [Box("stco")]
    public class ChunkOffsetBox : TableBox<uint>
    {
        protected override uint ReadEntry(Stream stream) => stream.ReadUInt32();
    }

    [Box("stss")]
    public class SyncSampleBox : TableBox<SyncSampleBox.SyncSampleEntry>
    {
        public class SyncSampleEntry
        {
            public uint SampleNumber;
        }

        protected override SyncSampleEntry ReadEntry(Stream stream) => new SyncSampleEntry { SampleNumber = stream.ReadUInt32() };
    }

    /// <summary>
    /// Sample sizes; a non-zero common size stands for every sample and is listed once per sample.
    /// </summary>
    [Box("stsz")]
    public class SampleSizeBox : FullBox
    {
        public class SampleSizeEntry
        {
            public uint EntrySize;
        }

        public List<SampleSizeEntry> Entries { get; } = new List<SampleSizeEntry>();

        public uint EntryCount => (uint)Entries.Count;

        protected override void LoadFromStream(Stream stream)
        {
            base.LoadFromStream(stream);
            uint sampleSize = stream.ReadUInt32();
            uint count = stream.ReadUInt32();
            for (uint i = 0; i < count; i++)
            {
                Entries.Add(new SampleSizeEntry { EntrySize = sampleSize != 0 ? sampleSize : stream.ReadUInt32() });
            }
        }
    }
}
