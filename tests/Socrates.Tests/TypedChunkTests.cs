/*
 * Checks typed chunk bodies. Each body is laid out with BinaryWriter, parsed by assigning it to
 * Data, and compared with Data read back. Fields are then matched against the values laid out. For
 * malformed bodies, some cases throw InvalidDataException, such as a bad leading word on ACTR.
 * Others leave the chunk's earlier values in place.
 */
using Socrates.IO.Sections.Data;
using Socrates.Virtualization;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media.Media3D;
using Xunit;

namespace Socrates.Tests
{
    public class TypedChunkTests
    {
        const uint Magic = 0x03030001;

        /// <summary>Parses the body and checks that writing gives the same bytes.</summary>
        static T Parse<T>(byte[] body) where T : VirtualChunk, new()
        {
            // Setting Data parses the body, and reading Data serializes the fields again, so this
            // assertion is a write-back round trip.
            var chunk = new T { Data = body };
            Assert.Equal(body, chunk.Data);
            return chunk;
        }

        /// <summary>A directory body: header, items, then (offset, size) pairs.</summary>
        public static byte[] Directory(uint marker, params byte[][] items) => TestFiles.Bytes(w =>
        {
            // Header: magic, item count, total item bytes, 0xFFFFFFFF and the marker. The items
            // follow, then (offset, size) pairs counted from the first item. For example, items of
            // 12, 24, 12 and 11 bytes sit at 0, 12, 36 and 48.
            w.Write(Magic); w.Write(items.Length); w.Write(items.Sum(i => i.Length)); w.Write(0xFFFFFFFF); w.Write(marker);
            foreach (var item in items) w.Write(item);
            int offset = 0;
            foreach (var item in items) { w.Write(offset); w.Write(item.Length); offset += item.Length; }
        });

        static byte[] ActrBody(int length = 44) => TestFiles.Bytes(w =>
        {
            // Fx stores 16.16 fixed point, so 1.5 becomes 98304. These three words come back as
            // Position.
            w.Write(Magic); w.Write(TestFiles.Fx(1.5)); w.Write(TestFiles.Fx(-2)); w.Write(TestFiles.Fx(0.25));
            w.Write(3u); w.Write(1); w.Write(9); w.Write(2u); w.Write(0x12345678);
            // The reversed type LPMT reads as TMPL, with target 7, ending a 44-byte body before
            // any padding.
            w.Write(Encoding.ASCII.GetBytes("LPMT")); w.Write(7u);
            w.Write(new byte[length - 44]);
        });

        [Fact]
        public void Actr()
        {
            var actr = Parse<ACTR>(ActrBody());
            Assert.Equal(("TMPL", 7u), ((string)actr.TargetQuad, actr.TargetID));
            Assert.Equal(new Point3D(1.5, -2, 0.25), actr.Position);
            Assert.Equal((3u, 1, 9, 2u, 0x12345678), (actr.Key, actr.Begin, actr.End, actr.CollectionID, actr.Unk1));

            actr.Data = ActrBody(48);
            Assert.Equal(7u, actr.TargetID);
            var bad = ActrBody();
            // Changing the first byte spoils the leading word, and construction throws.
            bad[0] = 2;
            Assert.Throws<InvalidDataException>(() => new ACTR { Data = bad });
        }

        [Fact]
        public void Ggst()
        {
            // Marker 8 goes in the header. Each item's second word is its entry marker (0, 4, 2
            // and 7), and it picks the entry types checked below.
            var body = Directory(8,
                TestFiles.Bytes(w => { w.Write(11u); w.Write(0u); w.Write(5u); }),
                TestFiles.Bytes(w => { w.Write(12u); w.Write(4u); w.Write(2u); w.Write(0xCAFEu); w.Write(Encoding.ASCII.GetBytes("DGKB")); w.Write(9u); }),
                TestFiles.Bytes(w => { w.Write(13u); w.Write(2u); w.Write(6u); }),
                TestFiles.Bytes(w => { w.Write(14u); w.Write(7u); w.Write(new byte[] { 1, 2, 3 }); }));
            var ggst = Parse<GGST>(body);

            Assert.Equal(new uint[] { 0, 4, 2, 7 }, ggst.Select(e => e.Marker));
            Assert.Equal(new uint[] { 11, 12, 13, 14 }, ggst.Select(e => e.Id));
            Assert.Equal(5u, Assert.IsType<GgstActor>(ggst[0]).Key);
            var background = Assert.IsType<GgstBackground>(ggst[1]);
            Assert.Equal(("BKGD", 9u, 2u, 0xCAFEu), ((string)background.TargetQuad, background.TargetID, background.CollectionId, background.Unk));
            Assert.Equal(6u, Assert.IsType<GgstTbox>(ggst[2]).Unk);

            // A general group with another marker is refused, and the entries stay.
            ggst.Data = Directory(0x14);
            Assert.Equal(4, ggst.Count);
        }

        /// <summary>
        /// Header: magic, entry length, entry count, string-area length, 0xFFFFFFFF. Each string
        /// follows as a length byte plus code-page 1252 bytes. Then each entry is written as its
        /// string offset followed by its data, so "Café" and "" get offsets 0 and 5.
        /// </summary>
        static byte[] GstBody(uint entryLength, params (string Text, byte[] Data)[] entries) => TestFiles.Bytes(w =>
        {
            var strings = entries.SelectMany(e => new[] { (byte)e.Text.Length }.Concat(Encoding.GetEncoding(1252).GetBytes(e.Text))).ToArray();
            w.Write(Magic); w.Write(entryLength); w.Write(entries.Length); w.Write(strings.Length); w.Write(0xFFFFFFFF);
            w.Write(strings);
            int offset = 0;
            foreach (var e in entries) { w.Write(offset); w.Write(e.Data); offset += 1 + e.Text.Length; }
        });

        [Fact]
        public void Gst()
        {
            var keys = Parse<GST>(GstBody(8, ("Café", BitConverter.GetBytes(42)), ("", BitConverter.GetBytes(7))));
            Assert.Equal(new[] { "Café", "" }, keys.Select(e => e.String));
            Assert.Equal(new uint[] { 42, 7 }, keys.Select(e => e.AsGSTKeyEntry().Key));

            var actorData = TestFiles.Bytes(w =>
            {
                w.Write(3u); w.Write(4u); w.Write(5u); w.Write(2u); w.Write(6u); w.Write(Encoding.ASCII.GetBytes("LPMT")); w.Write(77u);
            });
            // Entry length 32 is the 4-byte offset plus the 28 bytes of actorData.
            var actors = Parse<GST>(GstBody(32, ("Actor", actorData)));
            var actor = actors.Single().AsGSTActorEntry();
            Assert.Equal((3u, 4u, 5u, 2u, 6u, "TMPL", 77u), (actor.Key, actor.Appearances, actor.TargetType, actor.CollectionID, actor.Unk1, (string)actor.TargetQuad, actor.TargetID));
            actor.TargetQuad = "BKGD";
            actor.TargetID = 78;
            // Setting fields rewrites Data. After 20 header bytes and 6 string bytes, the reversed
            // tag sits 24 bytes into the entry (the offset plus five words), and the ID sits at
            // 28.
            Assert.Equal("DGKB", Encoding.ASCII.GetString(actors.Data, 20 + 6 + 24, 4));
            Assert.Equal(78u, BitConverter.ToUInt32(actors.Data, 20 + 6 + 28));

            // An entry too short for its string offset is refused, and the entries stay.
            actors.Data = GstBody(3);
            Assert.Equal("Actor", actors.Single().String);
        }

        /// <summary>
        /// Layout: magic, width 2, form, reserved 17, a second width, height 3, reserved 19, then
        /// the 2 x 3 pixels.
        /// </summary>
        static byte[] TmapBody(short form, short secondWidth = 2) => TestFiles.Bytes(w =>
        {
            w.Write(Magic); w.Write((short)2); w.Write(form); w.Write(17); w.Write(secondWidth); w.Write((short)3); w.Write(19);
            w.Write(new byte[] { 5, 6, 3, 4, 1, 2 });
        });

        [Fact]
        public void Tmap()
        {
            // The stored rows [5 6], [3 4] and [1 2] come back as 1 through 6.
            var tmap = Parse<TMAP>(TmapBody(0x203));
            Assert.Equal((2, 3, 17, 19), (tmap.Width, tmap.Height, tmap._Reserved1, tmap._Reserved2));
            // Rows are stored last first.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, tmap.Pixels);

            // The older form 3 is read, and written as 0x203.
            tmap.Data = TmapBody(3);
            Assert.Equal(TmapBody(0x203), tmap.Data);

            // Another form, or two widths that differ, are refused before the pixels are read.
            tmap.Pixels = new byte[] { 9 };
            tmap.Data = TmapBody(4);
            tmap.Data = TmapBody(0x203, secondWidth: 1);
            Assert.Equal(new byte[] { 9 }, tmap.Pixels);
        }

        /// <summary>
        /// 20 bytes: magic, a zero word, 0xffff0000 and a zero ushort, then PalIndex at 14,
        /// ExtraCount at 15, and 0x320000.
        /// </summary>
        static byte[] MtrlBody(byte palIndex = 12) => TestFiles.Bytes(w =>
        {
            w.Write(Magic); w.Write(0); w.Write(0xffff0000); w.Write((ushort)0); w.Write(palIndex); w.Write((byte)1); w.Write(0x320000);
        });

        [Fact]
        public void Mtrl()
        {
            var mtrl = Parse<MTRL>(MtrlBody());
            Assert.Equal((12, 1), (mtrl.PalIndex, mtrl.ExtraCount));

            // A wrong length is refused before any field is read.
            mtrl.Data = MtrlBody(98).Skip(1).ToArray();
            Assert.Equal(12, mtrl.PalIndex);
            // Twenty zero bytes have the right length, but they throw rather than being refused
            // quietly.
            Assert.Throws<InvalidDataException>(() => new MTRL { Data = new byte[20] });
        }

        /// <summary>
        /// One vertex at (1, 2, -3) with texture coordinate (0.5, 0.25), and one triangle of
        /// indices 0, 0, 0. Then comes the slot word the test varies, and extra pads the end.
        /// </summary>
        static byte[] BmdlBody(int triangleSlot, int extra = 0) => TestFiles.Bytes(w =>
        {
            w.Write(Magic); w.Write((ushort)1); w.Write((ushort)1); w.Write(new byte[40]);
            w.Write(TestFiles.Fx(1)); w.Write(TestFiles.Fx(2)); w.Write(TestFiles.Fx(-3)); w.Write(TestFiles.Fx(0.5)); w.Write(TestFiles.Fx(0.25)); w.Write(new byte[12]);
            w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)0); w.Write(new byte[10]); w.Write(triangleSlot); w.Write(new byte[12]);
            w.Write(new byte[extra]);
        });

        [Fact]
        public void Bmdl()
        {
            var bmdl = Parse<BMDL>(BmdlBody(1));
            Assert.Equal(new Point3D(1, 2, -3), bmdl.Vertices.Single());
            Assert.Equal(new Point(0.5, 0.25), bmdl.TextureCoordinates.Single());
            Assert.Equal(new[] { 0, 0, 0 }, bmdl.Triangles);

            // The triangle slot is read into Unks but always written as 1.
            bmdl.Data = BmdlBody(5);
            Assert.Equal(new[] { 5 }, bmdl.Unks);
            Assert.Equal(BmdlBody(1), bmdl.Data);

            // Four extra bytes are refused, so Unks keeps 5 instead of taking 7.
            bmdl.Data = BmdlBody(7, extra: 4);
            Assert.Equal(new[] { 5 }, bmdl.Unks);
        }

        /// <summary>
        /// Magic, 4, the count, then length entries of blue i, green i+1, red i+2 and a zero byte.
        /// </summary>
        static byte[] GlcrBody(int count, int length) => TestFiles.Bytes(w =>
        {
            w.Write(Magic); w.Write(4); w.Write(count);
            for (int i = 0; i < length; i++) { w.Write((byte)i); w.Write((byte)(i + 1)); w.Write((byte)(i + 2)); w.Write((byte)0); }
        });

        [Fact]
        public void Glcr()
        {
            var full = Parse<GLCR>(GlcrBody(256, 256));
            Assert.False(full.IsPartial);
            // Stored blue, green, red, zero.
            Assert.Equal((10, 11, 12, 255), (full[10].B, full[10].G, full[10].R, full[10].A));

            // 236 entries fill slots 10 to 245, so partial[10] holds the first stored entry. Slots
            // 0 to 9 and 246 to 255 read as opaque magenta.
            var partial = Parse<GLCR>(GlcrBody(236, 236));
            Assert.True(partial.IsPartial);
            Assert.Equal((0, 1, 2), (partial[10].B, partial[10].G, partial[10].R));
            Assert.All(new[] { partial[0], partial[9], partial[246], partial[255] }, c => Assert.Equal((255, 0, 255, 255), (c.R, c.G, c.B, c.A)));

            // A count that disagrees with the number of entries, in either direction, leaves the
            // palette partial.
            partial.Data = GlcrBody(256, 236);
            partial.Data = GlcrBody(236, 256);
            Assert.True(partial.IsPartial);
        }

        [Fact]
        public void TdfAndTdt()
        {
            // Magic, entry count 2, Unk1 9, then both widths before both heights. So 1.5, 2, 3,
            // 0.5 pair up as (1.5, 3) and (2, 0.5).
            var tdf = Parse<TDF>(TestFiles.Bytes(w =>
            {
                w.Write(Magic); w.Write(2); w.Write(9u); w.Write(TestFiles.Fx(1.5)); w.Write(TestFiles.Fx(2)); w.Write(TestFiles.Fx(3)); w.Write(TestFiles.Fx(0.5));
            }));
            Assert.Equal(9u, tdf.Unk1);
            Assert.Equal(new[] { (1.5f, 3f), (2f, 0.5f) }, tdf.Select(e => (e.Width, e.Height)));
            // A count of 3 with no entry data gives an empty list rather than keeping the earlier
            // two.
            tdf.Data = TestFiles.Bytes(w => { w.Write(Magic); w.Write(3); w.Write(9u); });
            Assert.Empty(tdf);

            var tdt = Parse<TDT>(TestFiles.Bytes(w =>
            {
                w.Write(Magic); w.Write(1); w.Write(2); w.Write(3); w.Write(Encoding.ASCII.GetBytes(" FDT")); w.Write(11u);
            }));
            Assert.Equal((1, 2, 3, "TDF ", 11u), (tdt.Unk1, tdt.Unk2, tdt.Unk3, (string)tdt.TargetQuad, tdt.TargetID));
            // Twenty zero bytes are refused, and the target ID stays 11.
            tdt.Data = new byte[20];
            Assert.Equal(11u, tdt.TargetID);
        }

        static byte[] BitmapBody(params byte[][] rows) => TestFiles.Bytes(w =>
        {
            // Magic, 0, left 1, top 2, right 7 and bottom 2 plus the row count, so the bitmap is 6
            // wide. Next come the total length word at byte 24 (28 + 2 per row + row bytes), each
            // row's byte count as a short, and the rows.
            w.Write(Magic); w.Write(0); w.Write(1); w.Write(2); w.Write(1 + 6); w.Write(2 + rows.Length);
            w.Write(28 + rows.Length * 2 + rows.Sum(r => r.Length));
            foreach (var row in rows) w.Write((short)row.Length);
            foreach (var row in rows) w.Write(row);
        });

        [Fact]
        public void MbmpAndThum()
        {
            // Without transparency each row is one literal run.
            var solid = Parse<MBMP>(BitmapBody(new byte[] { 0, 6, 1, 0, 2, 0, 0, 3 }, new byte[] { 0, 6, 4, 4, 4, 4, 4, 4 }));
            Assert.False(solid.UsesTransparency);
            Assert.Equal((1, 2, 6, 2), (solid.OffsetX, solid.OffsetY, solid.Width, solid.Height));
            Assert.Equal(new byte[] { 1, 0, 2, 0, 0, 3, 4, 4, 4, 4, 4, 4 }, solid.Pixels);

            // With transparency, runs of 0 are skipped; a blank row has no bytes.
            var clear = Parse<THUM>(BitmapBody(new byte[] { 2, 2, 5, 7 }, new byte[0], new byte[] { 0, 1, 9, 1, 1, 8 }));
            Assert.True(clear.UsesTransparency);
            Assert.Equal(new byte[] { 0, 0, 5, 7, 0, 0, 0, 0, 0, 0, 0, 0, 9, 0, 8, 0, 0, 0 }, clear.Pixels);

            // A wrong total length, and a run past the row's end, are refused.
            var wrongLength = BitmapBody(new byte[] { 0, 1, 1 });
            wrongLength[24]++;
            // Skipping 5, then copying 2 literals, reaches column 7, past the row's width of 6.
            var pastEdge = BitmapBody(new byte[] { 5, 2, 1, 1 });
            foreach (var body in new[] { wrongLength, pastEdge })
            {
                var refused = new MBMP { Data = body };
                Assert.NotEqual(body, refused.Data);
            }
        }

        [Fact]
        public void Scen()
        {
            // Magic, frame count 120, Unk1 1 and fade type 2, which reads as White.
            var body = TestFiles.Bytes(w => { w.Write(Magic); w.Write(120u); w.Write(1u); w.Write(2u); });
            var scen = Parse<SCEN>(body);
            Assert.Equal((120u, 1u, SceneFadeType.White), (scen.FrameCount, scen.Unk1, scen.FadeType));

            // A 12-byte body without the fade word is refused, and FrameCount stays 120.
            scen.Data = body.Take(12).ToArray();
            Assert.Equal(120u, scen.FrameCount);
        }
    }
}
