/*
 * Reads and writes a fixed 44-byte actor placement record. The record holds a magic number, the
 * starting position, a key, the begin and end frames, a collection ID, one Unk1 integer, and the
 * type and ID of the asset the actor uses.
 */
using System;

namespace Socrates.Virtualization {
    [TargetQuad("ACTR")]
    public class ACTR : VirtualChunk {

        /// <summary>
        /// The animation start frame.
        /// </summary>
        public Int32 Begin { get; set; }

        /// <summary>
        /// The animation end frame.
        /// </summary>
        public Int32 End { get; set; }

        /// <summary>
        /// The actor's starting position in 3D space.
        /// </summary>
        public System.Windows.Media.Media3D.Point3D Position { get; set; }

        /// <summary>
        /// The ID of the sum-total actor collection within a sum-total. We do not currently know which value corresponds to which game.
        /// </summary>
        public UInt32 CollectionID { get; set; }

        public Int32 Unk1 { get; set; }

        /// <summary>
        /// The quad of the asset this actor refers to.
        /// </summary>
        public Quad TargetQuad { get; set; }

        /// <summary>
        /// The chunk ID of the asset this actor refers to.
        /// </summary>
        public UInt32 TargetID { get; set; }

        /// <summary>
        /// The key in the <see cref="GGST"/> chunk used to refer to the currently spawned actor.
        /// </summary>
        public UInt32 Key { get; set; }

        /// <summary>
        /// Defaults the target ID to 0 through the other constructor.
        /// </summary>
        public ACTR() : this(0) {

        }

        /// <summary>
        /// Creates a new, default actor collection table reference chunk with the specified source ID as its target ID.
        /// </summary>
        /// <param name="sourceId">The ID of the actor collection that this chunk will refer to.</param>
        public ACTR(UInt32 sourceId) {
            // New records point at a TMPL chunk with collection ID 2 until the caller changes
            // them.
            this.TargetQuad = "TMPL";
            this.TargetID = sourceId;
            this.CollectionID = 2;
        }

        protected override bool Read(IO.DataStream d) {
            // Any other length is rejected before a single field is touched, which leaves the
            // object as it was.
            if (d.Length != 44) return false;

            MagicNumber = d.ReadMagicNumber();

            // Position comes right after the magic number, and Key is stored ahead of the frame
            // range.
            Position = d.ReadPoint3D();

            Key = d.ReadUInt32();

            Begin = d.ReadInt32();
            End = d.ReadInt32();

            CollectionID = d.ReadUInt32();
            Unk1 = d.ReadInt32();

            // The type is stored as a little-endian number, so its characters lie reversed; they
            // pass through the Quad constructor, so lower-case bytes come back upper-case.
            this.TargetQuad = new Quad(new string(d.ReadChars(4, true)));
            this.TargetID = d.ReadUInt32();

            return true;
        }

        protected override void Write(IO.DataStream destination) {
            // Writes in exactly the order Read consumes, so reading a record and writing it back
            // keeps the layout.
            destination.Write(MagicNumber);

            destination.Write(Position);

            destination.Write(Key);

            destination.Write(Begin);
            destination.Write(End);

            destination.Write(CollectionID);
            destination.Write(Unk1);

            destination.Write(TargetQuad.ToCharArray(), true);
            destination.Write(TargetID);
        }
    }

}
