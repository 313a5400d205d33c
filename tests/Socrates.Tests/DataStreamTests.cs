/*
 * Checks DataStream. Built from a stream, it copies from that stream's current position, reads
 * little-endian values and reversed characters, and writes only to its copy. Its strings carry a
 * count whose width depends on the encoding.
 */
using Socrates.IO;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Socrates.Tests
{
    public class DataStreamTests
    {
        [Fact]
        public void CopiesTheRestOfAStreamAndReadsTypedValues()
        {
            var source = new MemoryStream(new byte[] { 9, 1, 0xFE, 0xFF, 0x34, 0x12, 0, 0, 0x61, 0x62 });
            source.Position = 1;
            using (var d = new DataStream(source))
            {
                // The source sits at position 1, so 9 of its 10 bytes are copied.
                Assert.Equal(9, d.Length);
                Assert.Equal(1, d.ReadByte());
                Assert.Equal(-2, d.ReadInt16());
                Assert.Equal(0x1234, d.ReadInt32());
                Assert.Equal("ba", new string(d.ReadChars(2, true)));
                Assert.Throws<EndOfStreamException>(() => d.ReadBytes(1));
                Assert.True(d.Magic(3, 1, 2, 3));
                Assert.False(d.Magic(4, 1, 2, 3));

                d.Position = 0;
                // The chars y and z go in reversed over the first two bytes, and bytes 2 and 3 are
                // untouched.
                d.Write(new[] { 'x', 'y', 'z' }, 1, 2, true);
                Assert.Equal(new byte[] { 0x7A, 0x79, 0xFF, 0x34 }, d.ToArray().Take(4));
            }
            Assert.Equal(1, source.ToArray()[1]);
        }

        [Fact]
        public void StringsCarryACharacterCount()
        {
            using (var d = new DataStream())
            {
                d.Write("Ωmega", Encoding.Unicode);
                d.Write("Ωmega", Encoding.UTF8);
                d.Write("abc", Encoding.GetEncoding(1252));
                // UTF-16 and UTF-8 strings get a 2-byte count, while 1252 gets 1 byte. "Ωmega" is
                // 10 bytes in UTF-16 and 6 in UTF-8, since Ω takes 2, so the total is 24.
                Assert.Equal(2 + 10 + 2 + 6 + 1 + 3, d.Length);
                d.Position = 0;
                Assert.Equal("Ωmega", d.ReadString(Encoding.Unicode));
                Assert.Equal("Ωmega", d.ReadString(Encoding.UTF8));
                Assert.Equal("abc", d.ReadString(Encoding.GetEncoding(1252)));
                // 256 characters overflow the one-byte count, and Length staying 24 shows nothing
                // was written.
                Assert.Throws<ArgumentException>(() => d.Write(new string('a', 256), Encoding.GetEncoding(1252)));
                Assert.Equal(24, d.Length);
            }
        }
    }
}
