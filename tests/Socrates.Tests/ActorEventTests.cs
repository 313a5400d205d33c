/*
 * Checks that a GGAE actor-event list reads one chunk holding every known event kind, plus an
 * unknown one, gives back the same bytes, and exposes each event's fields as typed values. A
 * second test checks that each event class rejects a wrong data length and leaves its fields
 * unset, and that the stretch event also accepts its shorter form. Events are built as raw bytes
 * with BinaryWriter, so the expected values in the assertions are the ones written here.
 */
using Socrates.Virtualization;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media.Media3D;
using Xunit;

namespace Socrates.Tests
{
    public class ActorEventTests
    {
        /// <summary>An event as GGAE stores it: its type, then End, Unk1, Unk2, Begin and the rest.</summary>
        static byte[] Event(ActorEventType type, Action<BinaryWriter> rest) => TestFiles.Bytes(w =>
        {
            // Every event uses End 30 and Begin 10, with -1 and -2 between them, so the assertions
            // can tell End and Begin apart and confirm their order.
            w.Write((int)type); w.Write(30); w.Write(-1); w.Write(-2); w.Write(10);
            rest(w);
        });

        [Fact]
        public void GgaeReadsEveryEventAndWritesTheSameBytes()
        {
            // The placement entry and the end-placement entry are written out by hand because
            // their leading fields differ from the shared layout that Event writes.
            var body = TypedChunkTests.Directory(0x14,
                TestFiles.Bytes(w =>
                {
                    w.Write(0); w.Write(4); w.Write(7u); w.Write(1); w.Write(2);
                    w.Write(TestFiles.Fx(1)); w.Write(TestFiles.Fx(2)); w.Write(TestFiles.Fx(-0.5));
                    // The test expects these three shorts to read back as the Euler angles (90,
                    // -45, 0), and the fourth to read back as Unk3 74.
                    w.Write((short)16384); w.Write((short)-8192); w.Write((short)0); w.Write((short)74);
                }),
                Event(ActorEventType.ActionChange, w => { w.Write(3u); w.Write(12u); }),
                Event(ActorEventType.CostumeChange, w =>
                {
                    // CostumeChange writes BodyPartSet, CostumeID, CustomMaterial, CollectionID
                    // and Unk3, then a four-byte type stored reversed, which must read back as
                    // MTRL.
                    w.Write(1); w.Write(5); w.Write(1); w.Write(2u); w.Write(0x0BADF00D);
                    w.Write(Encoding.ASCII.GetBytes("LRTM")); w.Write(8u);
                }),
                Event(ActorEventType.Stretch, w => { w.Write(TestFiles.Fx(1.5)); w.Write(TestFiles.Fx(-0.5)); w.Write(TestFiles.Fx(2)); }),
                Event(ActorEventType.Scale, w => w.Write(TestFiles.Fx(1.5))),
                Event(ActorEventType.Translate, w => { w.Write(TestFiles.Fx(1)); w.Write(TestFiles.Fx(0)); w.Write(TestFiles.Fx(-1)); }),
                Event(ActorEventType.FreezeFrame, w => w.Write(1)),
                Event(ActorEventType.ActionUnk, w => w.Write(3)),
                Event(ActorEventType.Rotation, w =>
                {
                    // The nine values fill the 3x3 part of the matrix, and the three raw integers
                    // after them are expected to read back as offsets 1, 2 and -1.
                    foreach (var v in new[] { 0, 1, 0, -1, 0, 0, 0, 0, 1 }) w.Write(TestFiles.Fx(v));
                    w.Write(327680); w.Write(327680 * 2); w.Write(-327680);
                }),
                TestFiles.Bytes(w => { w.Write(0x0B); w.Write(40); w.Write(2u); w.Write(0); w.Write(1u); }),
                Event((ActorEventType)9, w => w.Write(new byte[] { 1, 2, 3, 4, 5, 6 })));

            var ggae = new GGAE { Data = body };
            // Reading and then writing must give back the input byte for byte, including the
            // unknown type 9 entry and its six opaque bytes.
            Assert.Equal(body, ggae.Data);
            // Events are listed in stored order, not sorted by type, which is why 12 comes before
            // 11.
            Assert.Equal(new[] { 0, 1, 2, 4, 5, 7, 8, 10, 12, 11, 9 }, ggae.Select(e => (int)e.EventType));

            var placement = Assert.IsType<AePlacement>(ggae[0]);
            Assert.Equal((4, 7u, new Point3D(1, 2, -0.5), (short)74), (placement.Begin, placement.Key, placement.Offset, placement.Unk3));
            Assert.Equal(new Vector3D(90, -45, 0), placement.Euler);
            var action = Assert.IsType<AeActionChange>(ggae[1]);
            Assert.Equal((30, 10, 3u, 12u), (action.End, action.Begin, action.Action, action.Frame));
            var costume = Assert.IsType<AeCostumeChange>(ggae[2]);
            Assert.Equal((1, 5, 1, 2u, 0x0BADF00D), (costume.BodyPartSet, costume.CostumeID, costume.CustomMaterial, costume.CollectionID, costume.Unk3));
            Assert.Equal(("MTRL", 8u), ((string)costume.TargetQuad, costume.TargetID));
            var stretch = Assert.IsType<AeStretch>(ggae[3]);
            // The full stretch form sets UsesUnk3 and carries its third value in Unk3.
            Assert.Equal((1.5, -0.5, true, 2.0), (stretch.Scale, stretch.Stretch, stretch.UsesUnk3, stretch.Unk3));
            Assert.Equal(1.5f, Assert.IsType<AeScale>(ggae[4]).Scale);
            Assert.Equal(new Point3D(1, 0, -1), Assert.IsType<AeTranslate>(ggae[5]).Offset);
            Assert.True(Assert.IsType<AeFreezeFrame>(ggae[6]).IsFrozen);
            Assert.Equal(3, Assert.IsType<AeActionUnk>(ggae[7]).Unk3);
            var matrix = Assert.IsType<AeRotation>(ggae[8]).Matrix;
            Assert.Equal((1.0, -1.0, 1.0, 1.0, 2.0, -1.0), (matrix.M12, matrix.M21, matrix.M33, matrix.OffsetX, matrix.OffsetY, matrix.OffsetZ));
            var end = Assert.IsType<AeEndPlacement>(ggae[9]);
            Assert.Equal((40, 2u, 1u), (end.Begin, end.Key, end.Duration));
            // An unknown type still becomes an entry that keeps its numeric EventType.
            Assert.Equal((ActorEventType)9, ggae[10].EventType);
        }

        [Fact]
        public void EventsRefuseAnotherLength()
        {
            AeEntry[] events = { new AePlacement(), new AeActionChange(), new AeCostumeChange(), new AeStretch(), new AeScale(),
                new AeTranslate(), new AeFreezeFrame(), new AeActionUnk(), new AeRotation(), new AeEndPlacement() };
            foreach (var e in events)
            {
                // ByteLength + 8 bytes of 0x01 match no accepted form. A Begin of 0 shows that no
                // field was read from this data.
                e.Data = Enumerable.Repeat((byte)1, e.ByteLength + 8).ToArray();
                Assert.Equal(0, e.Begin);
            }
            // The stretch event also has a 24-byte form without its last value.
            var shortStretch = new AeStretch { Data = Event(ActorEventType.Stretch, w => { w.Write(TestFiles.Fx(1)); w.Write(TestFiles.Fx(2)); }).Skip(4).ToArray() };
            // Skip(4) drops the leading type integer, because a standalone event's Data starts at
            // End. Begin then reads as 10, and the two values in the short form map to Scale and
            // Stretch.
            Assert.Equal((10, false, 2.0), (shortStretch.Begin, shortStretch.UsesUnk3, shortStretch.Stretch));
            Assert.Equal(24, shortStretch.Data.Length);
        }
    }
}
