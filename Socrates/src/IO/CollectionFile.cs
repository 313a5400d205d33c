/*
 * Reads and writes a chunky file: a 128-byte header, the chunks' data one after another, and an
 * index of one entry per chunk giving its type, ID, data position, flags, size, children and name.
 * All positions count from the first byte of the chunky file, which is the stream's position when
 * Read or Write starts, so a subclass can put a block of its own in front. Each entry becomes a
 * typed chunk where VirtualChunkFactory knows its type and a plain Chunk otherwise.
 */
using Socrates.Collections;
using Socrates.Compression;
using Socrates.Virtualization;
using System.IO;
using System.Linq;
using System.Text;

namespace Socrates.IO
{
    public class CollectionFile : ChunkCollection
    {
        private const string SIGNATURE = "CHN2";
        private const int HEADER_SIZE = 128;
        private const uint ENTRY_FIXED_SIZE = 20;
        private const byte FLAG_LONER = 0x02;
        private const byte FLAG_PACKED = 0x04;

        private static readonly Encoding w1252 = Encoding.GetEncoding(1252);

        // Header values that were read, written back unchanged; a new file gets these defaults.
        private Quad creator = "SOC ";
        private ushort version = 5;
        private ushort oldestVersion = 4;
        private MagicNumber magicNumber = MagicNumber.Default;

        /// <summary>
        /// The path the collection was last loaded from or saved to.
        /// </summary>
        public string FileName { get; private set; }


        public CollectionFile()
        {
        }


        public CollectionFile(DataStream d) : this()
        {
            Read(d);
        }


        public void Load(string path)
        {
            FileName = path;

            using (var d = new DataStream(File.ReadAllBytes(path)))
                Read(d);
        }


        /// <summary>
        /// Sets FileName before writing, so a subclass can decide by the new name what it writes.
        /// </summary>
        public void SaveAs(string path)
        {
            FileName = path;

            using (var d = new DataStream())
            {
                Write(d);
                File.WriteAllBytes(path, d.ToArray());
            }
        }


        protected virtual void Read(DataStream d)
        {
            long start = d.Position;

            if (d.Length - start < HEADER_SIZE || new string(d.ReadChars(4)) != SIGNATURE)
                throw new InvalidDataException("Not a chunky file.");

            creator = new string(d.ReadChars(4, true));
            version = d.ReadUInt16();
            oldestVersion = d.ReadUInt16();
            magicNumber = d.ReadMagicNumber();
            d.ReadUInt32(); // end of the file
            uint indexPos = d.ReadUInt32();
            uint indexSize = d.ReadUInt32();

            if (start + indexPos + indexSize > d.Length || indexSize < 20)
                throw new InvalidDataException("The index lies outside the file.");

            // The index is a general group: a 20-byte header, the entries, then one (offset,
            // size) pair per entry.
            d.Position = start + indexPos;
            d.ReadMagicNumber();
            uint count = d.ReadUInt32();
            uint areaSize = d.ReadUInt32();

            if (d.ReadUInt32() != 0xFFFFFFFF || d.ReadUInt32() != ENTRY_FIXED_SIZE)
                throw new InvalidDataException("Unknown index entry form.");

            long area = d.Position;
            long directory = area + areaSize;

            if (directory + count * 8L > start + indexPos + indexSize)
                throw new InvalidDataException("The index is too short for its entries.");

            Clear();

            for (uint i = 0; i < count; i++)
            {
                d.Position = directory + i * 8;
                uint entryOffset = d.ReadUInt32();
                uint entrySize = d.ReadUInt32();
                long entryEnd = area + entryOffset + entrySize;

                if (entrySize < ENTRY_FIXED_SIZE || entryEnd > directory)
                    throw new InvalidDataException("An index entry lies outside the index.");

                d.Position = area + entryOffset;
                Quad quad = new string(d.ReadChars(4, true));
                uint id = d.ReadUInt32();
                uint dataPos = d.ReadUInt32();
                uint flagsAndSize = d.ReadUInt32();
                ushort childCount = d.ReadUInt16();
                d.ReadUInt16(); // parent links, rebuilt from the children of the other chunks

                var chunk = VirtualChunkFactory.Create(quad) ?? new Chunk();
                chunk.Quad = quad;
                chunk.ID = id;
                chunk.Mode = (byte)flagsAndSize;

                for (int c = 0; c < childCount; c++)
                {
                    Quad childQuad = new string(d.ReadChars(4, true));
                    uint childID = d.ReadUInt32();
                    uint refID = d.ReadUInt32();
                    chunk.References.Add(new Reference(childQuad, childID, refID));
                }

                // What follows the children is the name; an unnamed chunk has nothing there.
                if (d.Position < entryEnd)
                {
                    var encoding = d.ReadUInt16() == 0x0505 ? Encoding.Unicode : w1252;
                    chunk.String = d.ReadString(encoding);
                }

                uint dataSize = flagsAndSize >> 8;
                if (start + dataPos + dataSize > d.Length)
                    throw new InvalidDataException("Chunk data lies outside the file.");

                d.Position = start + dataPos;
                var data = d.ReadBytes((int)dataSize);

                chunk.CompressionType = Compressor.GetCompressionType(data);
                // A typed chunk unpacks and parses the bytes itself.
                chunk.Data = data;

                Add(chunk);
            }

            d.Position = start + indexPos + indexSize;
        }


        protected virtual void Write(DataStream d)
        {
            long start = d.Position;

            // The header is written last, once the index position and size are known.
            d.Write(new byte[HEADER_SIZE]);

            // Entries are sorted by type, compared as unsigned numbers (ordinal characters), then
            // by ID.
            var chunks = this.OrderBy(c => (string)c.Quad, System.StringComparer.Ordinal).ThenBy(c => c.ID).ToList();
            var positions = new uint[chunks.Count];
            var data = new byte[chunks.Count][];

            for (int i = 0; i < chunks.Count; i++)
            {
                data[i] = Compressor.Compress(chunks[i].Data ?? new byte[0], chunks[i].CompressionType);
                positions[i] = data[i].Length == 0 ? 0 : (uint)(d.Position - start);
                d.Write(data[i]);
            }

            uint indexPos = (uint)(d.Position - start);
            var offsets = new uint[chunks.Count];
            var sizes = new uint[chunks.Count];

            using (var area = new DataStream())
            {
                for (int i = 0; i < chunks.Count; i++)
                {
                    var chunk = chunks[i];
                    int parentCount = chunk.ReferencedBy.Length;
                    byte flags = (byte)(chunk.Mode & ~FLAG_PACKED);

                    if (Compressor.GetCompressionType(data[i]) != CompressionType.Uncompressed)
                        flags |= FLAG_PACKED;
                    if (parentCount == 0)
                        flags |= FLAG_LONER;

                    chunk.References.Sort();

                    offsets[i] = (uint)area.Position;
                    area.Write(chunk.Quad.ToCharArray(), true);
                    area.Write(chunk.ID);
                    area.Write(positions[i]);
                    area.Write(((uint)data[i].Length << 8) | flags);
                    area.Write((ushort)chunk.References.Count);
                    area.Write((ushort)parentCount);

                    foreach (var reference in chunk.References)
                    {
                        area.Write(reference.Quad.ToCharArray(), true);
                        area.Write(reference.ID);
                        area.Write(reference.RefID);
                    }

                    // Names follow the file's character set: 0x0303 for Windows-1252 and 0x0505
                    // for UTF-16, the same marker as the high half of the magic number.
                    if (chunk.String != null)
                    {
                        ushort marker = (ushort)((uint)magicNumber >> 16);
                        bool unicode = marker == 0x0505;

                        area.Write(marker);
                        area.Write(chunk.String, unicode ? Encoding.Unicode : w1252);
                        if (unicode)
                            area.Write((ushort)0);
                        else
                            area.Write((byte)0);
                    }

                    sizes[i] = (uint)area.Position - offsets[i];

                    while (area.Position % 4 != 0)
                        area.Write((byte)0);
                }

                d.Write(magicNumber);
                d.Write((uint)chunks.Count);
                d.Write((uint)area.Length);
                d.Write(0xFFFFFFFF);
                d.Write(ENTRY_FIXED_SIZE);
                d.Write(area.ToArray());
            }

            for (int i = 0; i < chunks.Count; i++)
            {
                d.Write(offsets[i]);
                d.Write(sizes[i]);
            }

            long end = d.Position;
            uint indexSize = (uint)(end - start) - indexPos;

            d.Position = start;
            d.Write(SIGNATURE.ToCharArray());
            d.Write(creator.ToCharArray(), true);
            d.Write(version);
            d.Write(oldestVersion);
            d.Write(magicNumber);
            d.Write(indexPos + indexSize); // end of the file; the free map is empty
            d.Write(indexPos);
            d.Write(indexSize);
            d.Write(indexPos + indexSize); // free-map position, right after the index
            d.Write(0u);                   // free-map size
            d.Position = end;
        }
    }
}
