/*
 * Parses a 24-byte stage entry holding an ID, the type word 4, a collection ID, an Unk value, and
 * the type and ID of a target chunk.
 */
using Socrates.IO;

namespace Socrates.Virtualization {
    public class GgstBackground : GgstEntry {
        public override uint Marker => 4;

        public uint CollectionId { get; set; }

        public uint Unk { get; set; }

        public Quad TargetQuad { get; set; }

        public uint TargetID { get; set; }

        protected override bool Read(DataStream d) {
            if (d.Length != 24) return false;

            Id = d.ReadUInt32();
            if (d.ReadUInt32() != Marker) return false;

            CollectionId = d.ReadUInt32();
            Unk = d.ReadUInt32();

            // The characters are stored reversed and go through the Quad conversion, so they are
            // upper-cased and written back that way.
            this.TargetQuad = new string(d.ReadChars(4, true));
            this.TargetID = d.ReadUInt32();

            return true;
        }

        protected override void Write(DataStream d) {
            d.Write(Id);
            d.Write(Marker);

            d.Write(CollectionId);
            d.Write(Unk);

            d.Write(TargetQuad.ToCharArray(), true);
            d.Write(TargetID);
        }
    }
}
