/*
 * Checks the chunky collection reader and writer end to end. A file laid out byte by byte is read
 * from offset 3 of its buffer. The test then checks its chunks, names, packed bodies and two-way
 * references, and that input without the format is refused. Saved output is inspected raw through
 * its index and read back with Load. A movie with expansions is saved, reloaded, saved again byte
 * for byte, and extracted to a plain content file, and its header block round-trips through
 * v3dmmHeader.
 */
using Socrates.Compression;
using Socrates.IO;
using Socrates.Virtualization;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Socrates.Tests
{
    public class CollectionFileTests
    {
        /// <summary>
        /// A 20-byte MTRL body led by the 0x03030001 word that typed bodies share. The bytes 7 and
        /// 2 at offsets 14 and 15 come back as PalIndex and ExtraCount.
        /// </summary>
        static readonly byte[] MtrlBody = TestFiles.Bytes(w =>
        {
            w.Write(0x03030001u); w.Write(0); w.Write(0xffff0000u); w.Write((ushort)0);
            w.Write((byte)7); w.Write((byte)2); w.Write(0x320000u);
        });

        /// <summary>
        /// A content file laid out byte by byte: MTRL 5 (packed with KCDC), and MVIE 1 (named,
        /// loner) whose child is MTRL 5 with RefID 3. The chunky file starts after 3 bytes of
        /// something else.
        /// </summary>
        static byte[] HandMadeFile(uint fixedPart = 20)
        {
            // Each body byte becomes a literal: a 0 flag bit, then eight bits. So 20 bytes make
            // 180 bits, or 23 bytes. With the 9-byte tag and size prefix and four 0xFF bytes, the
            // packed block is 36 bytes.
            var bits = new Bits();
            foreach (var b in MtrlBody)
                bits.Put(0, 1).Put(b, 8);
            var packed = bits.Pack("KCDC", MtrlBody.Length);
            var mvieData = new byte[] { 0x61, 0x62, 0x63 };

            var area = TestFiles.Bytes(w =>
            {
                // Index entry: type, ID, then data offset 128, right after the 128-byte header.
                // The last word holds the stored length in its high 24 bits, and its low byte 0x04
                // comes back as Mode 4.
                w.Tag("MTRL"); w.Write(5u); w.Write(128u); w.Write(((uint)packed.Length << 8) | 0x04);
                w.Write((ushort)0); w.Write((ushort)1);
                w.Tag("MVIE"); w.Write(1u); w.Write(128u + (uint)packed.Length); w.Write((3u << 8) | 0x02);
                w.Write((ushort)1); w.Write((ushort)0);
                w.Tag("MTRL"); w.Write(5u); w.Write(3u);
                // The name record read back as "Films": a 0x0303 word, a length byte, the
                // characters and a zero byte.
                w.Write((ushort)0x0303); w.Write((byte)5); w.Write(Encoding.ASCII.GetBytes("Films")); w.Write((byte)0);
                w.Write(new byte[3]); // pads the 41-byte entry to 44
            });
            // 128 + 36 + 3 = 167. The index follows both data blocks, and its offsets count from
            // the chunky file's start rather than from the buffer's.
            uint indexPos = 128u + (uint)packed.Length + 3;
            // A 20-byte group header, a 64-byte entry area (20 + 44) and two 8-byte directory
            // pairs make 100 bytes.
            uint indexSize = 20 + (uint)area.Length + 16;

            return TestFiles.Bytes(w =>
            {
                w.Write(new byte[] { 0xEE, 0xEE, 0xEE });
                w.Write(Encoding.ASCII.GetBytes("CHN2")); w.Tag("CHMP"); w.Write((ushort)5); w.Write((ushort)4);
                // The word at byte 16 is the index's end, 267 here. The save test checks the same
                // relation against the words at 20 and 24.
                w.Write(0x03030001u); w.Write(indexPos + indexSize); w.Write(indexPos); w.Write(indexSize);
                w.Write(indexPos + indexSize); w.Write(0u); w.Write(new byte[92]);
                w.Write(packed); w.Write(mvieData);
                // Index group header: magic, entry count, area length, 0xFFFFFFFF, then the
                // fixed-part size that the refusal test changes to 32.
                w.Write(0x03030001u); w.Write(2u); w.Write((uint)area.Length); w.Write(0xFFFFFFFF); w.Write(fixedPart);
                w.Write(area);
                w.Write(0u); w.Write(20u); w.Write(20u); w.Write(41u);
            });
        }

        static CollectionFile ReadAfterPrefix(byte[] bytes)
        {
            using (var d = new DataStream(bytes))
            {
                // The reader starts at the stream's position, so the three foreign bytes are
                // skipped. The stream is disposed on return, yet the tests still read chunk data
                // from the result.
                d.Position = 3;
                return new CollectionFile(d);
            }
        }

        [Fact]
        public void ReadsChunksReferencesNamesAndPackedTypedData()
        {
            var file = ReadAfterPrefix(HandMadeFile());

            Assert.Equal(2, file.Count);
            var mvie = file.Find("MVIE", 1);
            var mtrl = Assert.IsType<MTRL>(file.Find("MTRL", 5));
            Assert.Equal("Films", mvie.String);
            Assert.Equal(2, mvie.Mode);
            Assert.Equal(new byte[] { 0x61, 0x62, 0x63 }, mvie.Data);
            Assert.Null(mtrl.String);
            Assert.Equal(4, mtrl.Mode);
            Assert.Equal(CompressionType.Kcdc, mtrl.CompressionType);
            Assert.Equal(7, mtrl.PalIndex);
            Assert.Equal(2, mtrl.ExtraCount);
            Assert.Equal(MtrlBody, mtrl.Data);

            // References resolve both ways. MVIE's child record becomes one Reference to MTRL 5,
            // and MTRL lists MVIE as its parent under the same RefID 3.
            var child = Assert.Single(mvie.References);
            Assert.Equal(3u, child.RefID);
            Assert.Same(mtrl, child.Dereference());
            var parent = Assert.Single(mtrl.ReferencedBy);
            Assert.Equal(("MVIE", 1u, 3u), ((string)parent.Quad, parent.ID, parent.RefID));
            Assert.Same(mvie, parent.Dereference());
        }

        [Fact]
        public void RefusesWhatIsNotAChunkyFile()
        {
            Assert.Throws<InvalidDataException>(() => new CollectionFile(new DataStream(new byte[200])));
            Assert.Throws<InvalidDataException>(() => new CollectionFile(new DataStream(Encoding.ASCII.GetBytes("CHN2"))));
            // An index whose entries have another fixed-part size is an older form, not read.
            Assert.Throws<InvalidDataException>(() => ReadAfterPrefix(HandMadeFile(fixedPart: 32)));
        }

        [Fact]
        public void SaveAsWritesTheFormatAndLoadReadsItBack()
        {
            var file = ReadAfterPrefix(HandMadeFile());
            var extra = TestFiles.Raw("ABC ", 9, 1, 2);
            extra.References.Add(new Reference("ZZZZ", 1, 0));
            extra.References.Add(new Reference("MTRL", 5, 1));
            extra.References.Add(new Reference("MTRL", 5, 0));
            extra.String = "Ünï";
            file.Add(extra);
            file.Find("MVIE", 1).Mode = 0; // a chunk with no parent link is written as a loner

            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".3cn");
            try
            {
                file.SaveAs(path);
                Assert.Equal(path, file.FileName);
                var bytes = File.ReadAllBytes(path);
                Assert.Equal("CHN2", Encoding.ASCII.GetString(bytes, 0, 4));
                Assert.Equal("PMHC", Encoding.ASCII.GetString(bytes, 4, 4));
                var index = ReadIndex(bytes);
                // Entries come out sorted by type, then ID. MTRL, stored unpacked as checked
                // below, has flags 0 and three parents: MVIE once and ABC twice. ABC and MVIE have
                // no parents and carry flags 2.
                Assert.Equal(new[] { ("ABC ", 9u, 2, 0), ("MTRL", 5u, 0, 3), ("MVIE", 1u, 2, 0) }, index.Select(e => (e.Tag, e.ID, (int)e.Flags, e.Parents)));
                // The word at 16 equals the index position at 20 plus the index size at 24.
                Assert.Equal(BitConverter.ToUInt32(bytes, 20) + BitConverter.ToUInt32(bytes, 24), BitConverter.ToUInt32(bytes, 16));

                var back = new CollectionFile();
                back.Load(path);
                Assert.Equal(new[] { "ABC  9", "MTRL 5", "MVIE 1" }, back.Select(c => $"{c.Quad} {c.ID}"));
                var mtrl = Assert.IsType<MTRL>(back.Find("MTRL", 5));
                Assert.Equal(CompressionType.Uncompressed, mtrl.CompressionType);
                Assert.Equal(MtrlBody, mtrl.Data);
                var abc = back.Find("ABC ", 9);
                Assert.Equal("Ünï", abc.String);
                Assert.Equal(new byte[] { 1, 2 }, abc.Data);
                // Children come back sorted by RefID, then type, then ID.
                Assert.Equal(new[] { "MTRL 5 0", "ZZZZ 1 0", "MTRL 5 1" }, abc.References.Select(r => $"{r.Quad} {r.ID} {r.RefID}"));
                Assert.Equal(3, back.Find("MTRL", 5).ReferencedBy.Length);
            }
            finally { File.Delete(path); }
        }

        /// <summary>Reads each index entry's tag, ID, flags and parent count from saved bytes.</summary>
        static (string Tag, uint ID, byte Flags, int Parents)[] ReadIndex(byte[] bytes)
        {
            // The index position is the word at byte 20. The group there holds the count at +4 and
            // the area length at +8. Its entry area starts after the 20-byte header, and the
            // directory of 8-byte (offset, size) pairs follows the area.
            int indexPos = BitConverter.ToInt32(bytes, 20);
            int count = BitConverter.ToInt32(bytes, indexPos + 4);
            int area = indexPos + 20;
            int directory = area + BitConverter.ToInt32(bytes, indexPos + 8);
            return Enumerable.Range(0, count).Select(i =>
            {
                int entry = area + BitConverter.ToInt32(bytes, directory + i * 8);
                Assert.Equal(0, (entry - area) % 4);
                var tag = new string(bytes.Skip(entry).Take(4).Reverse().Select(b => (char)b).ToArray());
                // ID is at +4. Flags are the low byte of the little-endian length word at +12. The
                // parent count is the ushort at +18, after the child count at +16.
                return (tag, BitConverter.ToUInt32(bytes, entry + 4), bytes[entry + 12], (int)BitConverter.ToUInt16(bytes, entry + 18));
            }).ToArray();
        }

        [Fact]
        public void MovieWithExpansionsSavesLoadsAndExtracts()
        {
            var movie = TestFiles.Movie();
            movie.Expansions.Add(TestFiles.Expansion("pack", new byte[] { 5, 6, 7 }));
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            try
            {
                var vmm = Path.Combine(dir, "a.vmm");
                movie.SaveAs(vmm);
                var back = new v3dmmMovie(vmm);
                Assert.Equal(new[] { "3dmm - 0 bytes", "pack - 3 bytes" }, back.Expansions.Select(e => e.ToString()));
                Assert.Equal(new byte[] { 5, 6, 7 }, back.Expansions[1].ZipData);
                Assert.Equal(movie.Select(c => $"{c.Quad} {c.ID}").OrderBy(s => s), back.Select(c => $"{c.Quad} {c.ID}").OrderBy(s => s));
                Assert.Equal("Test movie", back.Find("MVIE", 1).String);

                var again = Path.Combine(dir, "b.vmm");
                back.SaveAs(again);
                // Saving a loaded movie again reproduces the file byte for byte.
                Assert.Equal(File.ReadAllBytes(vmm), File.ReadAllBytes(again));

                var content = Path.Combine(dir, "c.3mm");
                // Extract3mm writes the chunk collection alone, as a file that starts with CHN2
                // and loads with the plain reader.
                back.Extract3mm(content);
                Assert.Equal("CHN2", Encoding.ASCII.GetString(File.ReadAllBytes(content), 0, 4));
                var plain = new CollectionFile();
                plain.Load(content);
                Assert.Equal(back.Count, plain.Count);
                Assert.Equal(7u, plain.GetAll<ACTR>().First(a => a.ID == 20).TargetID);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void HeaderWriteGivesBackTheExpansionBlockItRead()
        {
            var movie = new v3dmmMovie();
            movie.Expansions.Add(TestFiles.Expansion("full", new byte[] { 1, 2, 3, 4, 5 }));
            var bytes = TestFiles.Save(movie, ".vmm");
            // The block: identifier, count, two (length, name) entries, then the framed payload.
            int blockLength = 6 + 4 + (4 + 2 + 4) + (4 + 2 + 4) + (2 + 5 + 2);
            // 6 + 4 + 10 + 10 + 9 = 39 bytes of block, then the chunky file.
            Assert.Equal("CHN2", Encoding.ASCII.GetString(bytes, blockLength, 4));

            var header = v3dmmHeader.Read(new MemoryStream(bytes));
            Assert.Equal(new[] { "3dmm", "full" }, header.Expansions.Select(e => e.Name));
            var written = new MemoryStream();
            header.Write(written);
            Assert.Equal(bytes.Take(blockLength), written.ToArray());
        }
    }
}
