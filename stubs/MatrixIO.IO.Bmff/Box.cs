// Small working replacement for the MatrixIO.IO.Bmff library (ISO base media file format box
// reader), which no registry here serves. Only the members that Mp4Parser calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MatrixIO.IO.Bmff
{
    /// <summary>
    /// Marks a box class with the four-character type it is read for.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BoxAttribute : Attribute
    {
        public FourCC Type { get; }

        public BoxAttribute(string type)
        {
            Type = new FourCC(type);
        }
    }

    /// <summary>
    /// A box: its header, and the child boxes its class reads. Boxes of a type no class is
    /// registered for are skipped by their size.
    /// </summary>
    public class Box
    {
        private static readonly Dictionary<FourCC, Type> BoxTypes = new Dictionary<FourCC, Type>();

        static Box()
        {
            AddBoxTypesFromAssembly(typeof(Box).Assembly);
        }

        private readonly List<Box> _children = new List<Box>();

        /// <summary>
        /// Stream position just past this box.
        /// </summary>
        protected long End { get; private set; }

        public static void AddBoxTypesFromAssembly(Assembly assembly)
        {
            lock (BoxTypes)
            {
                foreach (var type in assembly.GetTypes())
                {
                    var attribute = type.GetCustomAttribute<BoxAttribute>();
                    if (attribute != null && typeof(Box).IsAssignableFrom(type))
                    {
                        BoxTypes[attribute.Type] = type;
                    }
                }
            }
        }

        public T Child<T>() where T : Box => Children<T>().FirstOrDefault();

        public IEnumerable<T> Children<T>() where T : Box => _children.OfType<T>();

        /// <summary>
        /// Reads the box's fields; the stream stands just past the header. The default reads
        /// nothing, so the box is skipped.
        /// </summary>
        protected virtual void LoadFromStream(Stream stream)
        {
        }

        /// <summary>
        /// Reads child boxes up to the end of this box.
        /// </summary>
        protected void LoadChildren(Stream stream)
        {
            ReadBoxes(stream, End, _children);
        }

        internal static void ReadBoxes(Stream stream, long end, List<Box> boxes)
        {
            while (stream.Position + 8 <= end)
            {
                boxes.Add(Read(stream, end));
            }
        }

        private static Box Read(Stream stream, long parentEnd)
        {
            long start = stream.Position;
            ulong size = stream.ReadUInt32();
            var type = new FourCC(stream.ReadUInt32());
            if (size == 1)
            {
                size = stream.ReadUInt64();
            }
            else if (size == 0)
            {
                // The box runs to the end of its parent.
                size = (ulong)(parentEnd - start);
            }

            Type boxType;
            lock (BoxTypes)
            {
                BoxTypes.TryGetValue(type, out boxType);
            }

            var box = boxType == null ? new Box() : (Box)Activator.CreateInstance(boxType);
            box.End = start + (long)size;
            if (box.End > parentEnd || box.End < stream.Position)
            {
                throw new InvalidDataException($"Box '{type}' at {start} has an invalid size {size}");
            }

            box.LoadFromStream(stream);
            stream.Position = box.End;
            return box;
        }
    }

    /// <summary>
    /// A box that starts with a version byte and 24 bits of flags.
    /// </summary>
    public class FullBox : Box
    {
        public byte Version { get; private set; }

        protected override void LoadFromStream(Stream stream)
        {
            Version = (byte)(stream.ReadUInt32() >> 24);
        }
    }

    /// <summary>
    /// Reads the top-level boxes of a file.
    /// </summary>
    public class BmffReader
    {
        private readonly List<Box> _boxes = new List<Box>();

        public BmffReader(Stream stream)
        {
            Box.ReadBoxes(stream, stream.Length, _boxes);
        }

        public T Child<T>() where T : Box => Children<T>().FirstOrDefault();

        public IEnumerable<T> Children<T>() where T : Box => _boxes.OfType<T>();
    }
}
