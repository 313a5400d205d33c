using Socrates.Compression;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Socrates.Tests
{
    public class CompressionTests
    {
        static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);

        [Fact]
        public void UnpacksKcd2()
        {
            var bits = new Bits();
            // A literal run of 8 bytes on a byte boundary: count 7, flag 0, whole bytes.
            bits.Count(7).Put(0, 1);
            foreach (var b in Ascii("ABCDEFGH"))
                bits.Put(b, 8);
            // A short match: count 0 (+2), class 01, offset 8 - 1.
            bits.Count(0).Put(1, 2).Put(7, 6);
            // A literal run of 2 off the boundary (bit 5): the last byte's low 3 bits, a whole
            // byte, then the last byte's high 5 bits.
            bits.Count(1).Put(0, 1).Put('J' & 7, 3).Put('I', 8).Put('J' >> 3, 5);
            // Offset 1 repeats the last byte 4688 times.
            bits.Count(4686).Put(1, 2).Put(0, 6);
            // A far match: count 2 (+3), class 1111, offset 4700 - 0x1241.
            bits.Count(2).Put(0xF, 4).Put(4700 - 0x1241, 20);
            var packed = bits.Pack("KCD2", 4705);

            Assert.Equal(CompressionType.Kcd2, Compressor.GetCompressionType(packed));
            var expected = Ascii("ABCDEFGHABIJ").Concat(Enumerable.Repeat((byte)'J', 4688)).Concat(Ascii("ABCDE"));
            Assert.Equal(expected, Compressor.Decompress(packed));
        }

        [Fact]
        public void UnpacksKcdc()
        {
            var bits = new Bits();
            // Literals: flag 0 and eight bits each, the first on the boundary, the others off it.
            foreach (var b in Ascii("ABC"))
                bits.Put(0, 1).Put(b, 8);
            // Class 01 with offset 3 - 1, then count 1 (+2).
            bits.Put(1, 2).Put(2, 6).Count(1);
            // Class 011 with offset 0x41 + 4, count 0: reaches back before the start.
            var early = new Bits().Put(0, 1).Put('A', 8).Put(3, 3).Put(4, 9).Count(0).Pack("KCDC", 3);
            // Offset 1 repeats the last byte 4694 times.
            bits.Put(1, 2).Put(0, 6).Count(4692);
            // Far class 1111 with offset 4700 - 0x1241, count 2 (+3).
            bits.Put(0xF, 4).Put(4700 - 0x1241, 20).Count(2);
            var packed = bits.Pack("KCDC", 4705);

            Assert.Equal(CompressionType.Kcdc, Compressor.GetCompressionType(packed));
            var expected = Ascii("ABCABC").Concat(Enumerable.Repeat((byte)'C', 4694)).Concat(Ascii("ABCAB"));
            Assert.Equal(expected, Compressor.Decompress(packed));
            Assert.Throws<InvalidDataException>(() => Compressor.Decompress(early));
        }

        [Fact]
        public void Kcd2PackingReadsBackTheSame()
        {
            var random = new Random(3);
            byte[] Noise(int count) { var b = new byte[count]; random.NextBytes(b); return b; }
            // Bytes in which no three in a row repeat, so they stay one literal run.
            var unique = new List<byte> { 0, 0 };
            var triples = new HashSet<int>();
            while (unique.Count < 13000)
            {
                var b = (byte)random.Next(256);
                if (triples.Add(unique[unique.Count - 2] << 16 | unique[unique.Count - 1] << 8 | b))
                    unique.Add(b);
            }
            var block = Noise(100);
            var text = Ascii(string.Concat(Enumerable.Repeat("The quick brown fox jumps over the lazy dog. ", 5)) + "Done!");
            // Repeats at offsets in each class (200, 900 and over 4672 back), and literals last.
            var classes = new[] { block, Noise(100), block, Noise(700), block, Noise(5000), block, Ascii("xyz") }.SelectMany(b => b).ToArray();
            // A literal run longer than one count can hold, and a repeat longer than one match
            // can copy.
            var longLiterals = Ascii("baaaa").Concat(unique).Concat(new byte[100]).ToArray();
            var longRepeat = Ascii("aaaa").Concat(new byte[17000]).ToArray();

            foreach (var data in new[] { text, classes, longLiterals, longRepeat, new byte[0] })
            {
                var packed = Kcd2Compressor.Compress(data);
                Assert.Equal(CompressionType.Kcd2, Compressor.GetCompressionType(packed));
                Assert.Equal(data, Compressor.Decompress(packed));
            }
            // Input whose packed tokens would not fit in its own size comes back as it is.
            foreach (var data in new[] { Ascii("abcabcabc"), Ascii("abcdefghijkl") })
                Assert.Same(data, Kcd2Compressor.Compress(data));
        }

        [Fact]
        public void CorruptDataRaises()
        {
            // A match of 2 after one literal, with room for 2 bytes in all.
            var kcdc = new Bits().Put(0, 1).Put('A', 8).Put(1, 2).Put(0, 6).Count(0).Pack("KCDC", 2);
            // A literal run of 8 with room for 4.
            var kcd2 = new Bits().Count(7).Put(0, 1).Put(0x4847464544434241, 64).Pack("KCD2", 4);

            Assert.Throws<InvalidDataException>(() => Compressor.Decompress(kcdc));
            Assert.Throws<InvalidDataException>(() => Compressor.Decompress(kcd2));
        }

        [Fact]
        public void ShortOrUntaggedDataIsUncompressed()
        {
            foreach (var data in new[] { Ascii("KCDC\0\0\0\x1"), Ascii("KCDX\0\0\0\x1\0\0\0"), new byte[0] })
            {
                Assert.Equal(CompressionType.Uncompressed, Compressor.GetCompressionType(data));
                Assert.Same(data, Compressor.Decompress(data));
            }
            Assert.Equal(CompressionType.Uncompressed, Compressor.GetCompressionType(null));
        }
    }
}
