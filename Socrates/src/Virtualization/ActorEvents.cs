/*
 * Defines the typed actor animation events stored in a GGAE script. Each one is a fixed-length
 * record whose Read first checks the length it was handed and returns false on a mismatch, and
 * whose Write emits the same fields in the same order. Most records start with End, two Unk
 * integers and Begin, in that order, before their own fields. Fractional values are kept on disk
 * as 16.16 fixed-point integers, so 65536 stands for 1.0, and converting back rounds to the
 * nearest integer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;

namespace Socrates.Virtualization {
    /// <summary>
    /// Represents a performance action change event.
    /// </summary>
    public sealed class AeActionChange : AeEntry {
        /// <summary>
        /// Counts only the record body; the four-byte event type in front of it is read and written
        /// by GGAE.
        /// </summary>
        public override int ByteLength => 24;

        /// <summary>
        /// The action slot index in the JAC actor S, within the event's action group, that is to be changed to.
        /// </summary>
        public uint Action { get; set; }

        /// <summary>
        /// The time in frames when this action shall become active.
        /// </summary>
        public uint Frame { get; set; }

        public Int32 Unk1 { get; set; }

        public Int32 Unk2 { get; set; }

        public override ActorEventType EventType => ActorEventType.ActionChange;

        protected override bool Read(IO.DataStream d) {
            // Twenty-four bytes: the header, then Action and Frame as unsigned integers.
            if (d.Length != ByteLength) return false;

            End = d.ReadInt32();
            Unk1 = d.ReadInt32();
            Unk2 = d.ReadInt32();
            Begin = d.ReadInt32();
            Action = d.ReadUInt32();
            Frame = d.ReadUInt32();

            return true;
        }

        protected override void Write(IO.DataStream d) {
            d.Write(End);
            d.Write(Unk1);
            d.Write(Unk2);
            d.Write(Begin);
            d.Write(Action);
            d.Write(Frame);
        }
    }

    /// <summary>
    /// Represents a vanish/appear event.
    /// </summary>
    public sealed class AeActionUnk : AeEntry {
        /// <summary>
        /// Twenty bytes: the header and the single Unk3 integer.
        /// </summary>
        public override int ByteLength => 20;

        /// <summary>
        /// +3 == Vanish
        /// </summary>
        public Int32 Unk3 { get; set; }

        public Int32 Unk1 { get; set; }

        public Int32 Unk2 { get; set; }

        public override ActorEventType EventType => ActorEventType.ActionUnk;

        protected override bool Read(IO.DataStream d) {
            if (d.Length != ByteLength) return false;

            End = d.ReadInt32();
            Unk1 = d.ReadInt32();
            Unk2 = d.ReadInt32();
            Begin = d.ReadInt32();
            Unk3 = d.ReadInt32();

            return true;
        }

        protected override void Write(IO.DataStream d) {
            d.Write(End);
            d.Write(Unk1);
            d.Write(Unk2);
            d.Write(Begin);
            d.Write(Unk3);
        }
    }

    /// <summary>
    /// Represents a costume change event, which puts a material on a set of body parts.
    /// </summary>
    public sealed class AeCostumeChange : AeEntry {
        /// <summary>
        /// Forty-four bytes: the header, three integers and the material reference.
        /// </summary>
        public override int ByteLength => 44;

        public override ActorEventType EventType => ActorEventType.CostumeChange;

        public Int32 Unk1 { get; set; }

        public Int32 Unk2 { get; set; }

        public Int32 BodyPartSet { get; set; }

        public Int32 CostumeID { get; set; }

        /// <summary>
        /// Nonzero when the costume is a custom material; kept as the 32-bit value read.
        /// </summary>
        public Int32 CustomMaterial { get; set; }

        public UInt32 CollectionID { get; set; }

        /// <summary>
        /// Kept as read; its meaning is unknown.
        /// </summary>
        public Int32 Unk3 { get; set; }

        /// <summary>
        /// The quad of the material, usually MTRL.
        /// </summary>
        public Quad TargetQuad { get; set; }

        public UInt32 TargetID { get; set; }

        protected override bool Read(IO.DataStream d) {
            if (d.Length != ByteLength) return false;

            End = d.ReadInt32();
            Unk1 = d.ReadInt32();
            Unk2 = d.ReadInt32();
            Begin = d.ReadInt32();
            BodyPartSet = d.ReadInt32();
            CostumeID = d.ReadInt32();
            CustomMaterial = d.ReadInt32();
            CollectionID = d.ReadUInt32();
            Unk3 = d.ReadInt32();
            // The type is stored as a little-endian number, so its characters lie reversed.
            TargetQuad = new string(d.ReadChars(4, true));
            TargetID = d.ReadUInt32();

            return true;
        }

        protected override void Write(IO.DataStream d) {
            d.Write(End);
            d.Write(Unk1);
            d.Write(Unk2);
            d.Write(Begin);
            d.Write(BodyPartSet);
            d.Write(CostumeID);
            d.Write(CustomMaterial);
            d.Write(CollectionID);
            d.Write(Unk3);
            d.Write(TargetQuad.ToCharArray(), true);
            d.Write(TargetID);
        }
    }

    public class AeEndPlacement : AeEntry {
        /// <summary>
        /// Sixteen bytes: Begin, Key, an Unk1 integer and Duration. There is no End field, so End
        /// keeps its default of 0 after Read.
        /// </summary>
        public override int ByteLength => 16;

        public override ActorEventType EventType => ActorEventType.EndPlacement;

        public UInt32 Key { get; set; }

        public UInt32 Duration { get; set; }

        public Int32 Unk1 { get; set; }

        public AeEndPlacement() {
            // New records start with Duration set to 1; Read overwrites it.
            Duration = 1;
        }

        protected override bool Read(IO.DataStream d) {
            if (d.Length != ByteLength) return false;

            Begin = d.ReadInt32();
            Key = d.ReadUInt32();
            Unk1 = d.ReadInt32();
            Duration = d.ReadUInt32();

            return true;
        }

        protected override void Write(IO.DataStream d) {
            d.Write(Begin);
            d.Write(Key);
            d.Write(Unk1);
            d.Write(Duration);
        }
    }

    /// <summary>
    /// Begins an actor's placement with a key, a start offset, three Euler angles and a trailing
    /// 16-bit field, all in 36 bytes.
    /// </summary>
    public class AePlacement : AeEntry {
        public override int ByteLength => 36;

        public override ActorEventType EventType => ActorEventType.BeginPlacement;

        public Point3D Offset { get; set; }

        /// <summary>
        /// Held in degrees; the file stores each angle as a fraction of 65536.
        /// </summary>
        public Vector3D Euler { get; set; }

        public UInt32 Key { get; set; }

        public Int32 Unk1 { get; set; }

        public Int32 Unk2 { get; set; }

        public Int16 Unk3 { get; set; }

        public AePlacement() {
            // New records carry 74 in this trailing field; Read replaces it with the stored value.
            Unk3 = 74;
        }

        protected override bool Read(IO.DataStream d) {
            if (d.Length != ByteLength) return false;

            // Begin and Key lead the record, as in AeEndPlacement, instead of the End-first header
            // that the other events share.
            Begin = d.ReadInt32();
            Key = d.ReadUInt32();
            Unk1 = d.ReadInt32();
            Unk2 = d.ReadInt32();
            Offset = d.ReadPoint3D();

            // Each angle is a signed 16-bit fraction of a full turn: raw 16384 gives 16384 / 65536
            // * 360 = 90 degrees, and raw -8192 gives -45 degrees.
            Euler = new Vector3D(d.ReadInt16() / 65536f * 360, d.ReadInt16() / 65536f * 360, d.ReadInt16() / 65536f * 360);

            Unk3 = d.ReadInt16();

            return true;

        }

        protected override void Write(IO.DataStream d) {
            d.Write(Begin);
            d.Write(Key);
            d.Write(Unk1);
            d.Write(Unk2);
            d.Write(Offset);

            // Reverses the angle scaling before narrowing, so 90 degrees becomes 90 / 360 * 65536
            // = 16384. Convert.ToInt16 rounds to nearest and throws OverflowException for results
            // outside -32768 to 32767.
            d.Write(Convert.ToInt16((float)(Euler.X / 360.0 * 65536)));
            d.Write(Convert.ToInt16((float)(Euler.Y / 360.0 * 65536)));
            d.Write(Convert.ToInt16((float)(Euler.Z / 360.0 * 65536)));

            d.Write(Unk3);
        }
    }

    /// <summary>
    /// Represents a rotation matrix event.
    /// </summary>
    public sealed class AeRotation : AeEntry {
        private const double RESCALE = 65536;
        /// <summary>
        /// Translation uses a coarser scale than the matrix: a raw 327680 is five times 65536 and
        /// reads back as 1.0.
        /// </summary>
        private const double TRANSLATION_RESCALE = 327680;

        /// <summary>
        /// Sixty-four bytes: the 16-byte header, nine matrix entries and three offsets, four bytes
        /// each.
        /// </summary>
        public override int ByteLength => (4 * 4) + (9 * 4) + (3 * 4);

        public override ActorEventType EventType => ActorEventType.Rotation;

        /// <summary>
        /// The rotation matrix as read from an actor script. The scale is rescaled from
        /// the read values to be in the range -1 to 1. The read value must rescale to an int to be paired
        /// with Unk1 (which is probably a bool).
        /// </summary>
        public Matrix3D Matrix { get; set; }

        public Int32 Unk1 { get; set; }

        public Int32 Unk2 { get; set; }

        protected override bool Read(IO.DataStream d) {
            if (d.Length != ByteLength) return false;

            this.End = d.ReadInt32();
            this.Unk1 = d.ReadInt32();
            this.Unk2 = d.ReadInt32();
            this.Begin = d.ReadInt32();

            var matrixVals = new List<Double>();
            // The nine entries are stored row by row from M11 to M33, each as 16.16 fixed point,
            // so a raw 65536 on the diagonal yields 1.0.
            for (int i = 0; i < 9; i++) matrixVals.Add(d.ReadInt32() / RESCALE);
            // Starting from Identity leaves M14, M24 and M34 at 0 and M44 at 1; the file never
            // stores these.
            var matrix = Matrix3D.Identity;
            matrix.M11 = matrixVals[0];
            matrix.M12 = matrixVals[1];
            matrix.M13 = matrixVals[2];
            matrix.M21 = matrixVals[3];
            matrix.M22 = matrixVals[4];
            matrix.M23 = matrixVals[5];
            matrix.M31 = matrixVals[6];
            matrix.M32 = matrixVals[7];
            matrix.M33 = matrixVals[8];
            matrix.OffsetX = d.ReadInt32() / TRANSLATION_RESCALE;
            matrix.OffsetY = d.ReadInt32() / TRANSLATION_RESCALE;
            matrix.OffsetZ = d.ReadInt32() / TRANSLATION_RESCALE;

            this.Matrix = matrix;

            return true;
        }

        protected override void Write(IO.DataStream d) {
            d.Write(End);
            d.Write(Unk1);
            d.Write(Unk2);
            d.Write(Begin);

            // Entries and offsets go back out with their scales multiplied in and rounded by
            // Convert.ToInt32, so values that were computed rather than read may not round-trip
            // exactly.
            d.Write(Convert.ToInt32(Matrix.M11 * RESCALE));
            d.Write(Convert.ToInt32(Matrix.M12 * RESCALE));
            d.Write(Convert.ToInt32(Matrix.M13 * RESCALE));
            d.Write(Convert.ToInt32(Matrix.M21 * RESCALE));
            d.Write(Convert.ToInt32(Matrix.M22 * RESCALE));
            d.Write(Convert.ToInt32(Matrix.M23 * RESCALE));
            d.Write(Convert.ToInt32(Matrix.M31 * RESCALE));
            d.Write(Convert.ToInt32(Matrix.M32 * RESCALE));
            d.Write(Convert.ToInt32(Matrix.M33 * RESCALE));

            d.Write(Convert.ToInt32(Matrix.OffsetX * TRANSLATION_RESCALE));
            d.Write(Convert.ToInt32(Matrix.OffsetY * TRANSLATION_RESCALE));
            d.Write(Convert.ToInt32(Matrix.OffsetZ * TRANSLATION_RESCALE));
        }
    }

    /// <summary>
    /// Represents a scaling event.
    /// </summary>
    public class AeScale : AeEntry {
        /// <summary>
        /// Twenty bytes: the header and a 32-bit fixed-point scale.
        /// </summary>
        public override int ByteLength => 20;

        public override ActorEventType EventType => ActorEventType.Scale;

        public float Scale { get; set; }

        public Int32 Unk1 { get; set; }

        public Int32 Unk2 { get; set; }

        protected override bool Read(IO.DataStream d) {
            if (d.Length != ByteLength) return false;

            End = d.ReadInt32();
            Unk1 = d.ReadInt32();
            Unk2 = d.ReadInt32();
            Begin = d.ReadInt32();
            // Read as unsigned 16.16 fixed point: raw 98304 gives 1.5.
            Scale = d.ReadUInt32() / 65536f;

            return true;
        }

        protected override void Write(IO.DataStream d) {
            d.Write(End);
            d.Write(Unk1);
            d.Write(Unk2);
            d.Write(Begin);
            // Convert.ToUInt32 rounds to nearest and throws OverflowException for a negative
            // Scale.
            d.Write(Convert.ToUInt32(Scale * 65536));
        }
    }

    /// <summary>
    /// Represents a freeze frame event.
    /// </summary>
    public class AeFreezeFrame : AeEntry {
        /// <summary>
        /// Twenty bytes: the header and a 32-bit flag.
        /// </summary>
        public override int ByteLength => 20;

        public override ActorEventType EventType => ActorEventType.FreezeFrame;

        public bool IsFrozen { get; set; }

        public Int32 Unk1 { get; set; }

        public Int32 Unk2 { get; set; }

        protected override bool Read(IO.DataStream d) {
            if (d.Length != ByteLength) return false;

            End = d.ReadInt32();
            Unk1 = d.ReadInt32();
            Unk2 = d.ReadInt32();
            Begin = d.ReadInt32();
            // Any nonzero stored value counts as frozen, and Write stores 1 or 0, so a stored 2
            // becomes 1 after a round trip.
            IsFrozen = d.ReadInt32() != 0;

            return true;
        }

        protected override void Write(IO.DataStream d) {
            d.Write(End);
            d.Write(Unk1);
            d.Write(Unk2);
            d.Write(Begin);
            d.Write(IsFrozen ? 1 : 0);
        }
    }

    /// <summary>
    /// Represents a stretching event.
    /// </summary>
    public class AeStretch : AeEntry {
        public override int ByteLength => 24;

        public override ActorEventType EventType => ActorEventType.Stretch;

        public double Scale { get; set; }

        public double Stretch { get; set; }

        public Int32 Unk1 { get; set; }

        public Int32 Unk2 { get; set; }

        public bool UsesUnk3 { get; set; }

        public double Unk3 { get; set; }

        protected override bool Read(IO.DataStream d) {
            // Accepts the 24-byte form and a 28-byte form that carries one extra fixed-point
            // value.
            if (d.Length != ByteLength && d.Length != ByteLength + 4) return false;

            End = d.ReadInt32();
            Unk1 = d.ReadInt32();
            Unk2 = d.ReadInt32();
            Begin = d.ReadInt32();
            // Signed 16.16 fixed point, so raw -32768 gives -0.5.
            Scale = d.ReadInt32() / 65536.0;
            Stretch = d.ReadInt32() / 65536.0;
            // UsesUnk3 records which form was read, so Write emits the extra value only for the
            // longer form.
            if (d.Length == ByteLength + 4) {
                Unk3 = d.ReadInt32() / 65536.0;
                UsesUnk3 = true;
            }

            return true;
        }

        protected override void Write(IO.DataStream d) {
            d.Write(End);
            d.Write(Unk1);
            d.Write(Unk2);
            d.Write(Begin);
            // Both values are scaled back by 65536 and rounded; Convert.ToInt32 throws
            // OverflowException when the result leaves the Int32 range.
            d.Write(Convert.ToInt32(Scale * 65536.0));
            d.Write(Convert.ToInt32(Stretch * 65536.0));
            if (UsesUnk3) d.Write(Convert.ToInt32(Unk3 * 65536.0));
        }
    }

    /// <summary>
    /// Represents a movement event.
    /// </summary>
    public sealed class AeTranslate : AeEntry {
        /// <summary>
        /// Twenty-eight bytes: the 16-byte header followed by the offset point.
        /// </summary>
        public override int ByteLength => 28;

        public override ActorEventType EventType => ActorEventType.Translate;

        public Point3D Offset { get; set; }

        public Int32 Unk1 { get; set; }

        public Int32 Unk2 { get; set; }

        protected override bool Read(IO.DataStream d) {
            if (d.Length != ByteLength) return false;

            End = d.ReadInt32();
            Unk1 = d.ReadInt32();
            Unk2 = d.ReadInt32();
            Begin = d.ReadInt32();
            Offset = d.ReadPoint3D();

            return true;
        }

        protected override void Write(IO.DataStream d) {
            d.Write(End);
            d.Write(Unk1);
            d.Write(Unk2);
            d.Write(Begin);
            d.Write(Offset);
        }
    }
}
