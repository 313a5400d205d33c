/*
 * Parses a 12-byte stage entry holding an ID, the type word 0 and a Key, which is the value an
 * ACTR record refers to through its own Key.
 */
using Socrates.IO;

namespace Socrates.Virtualization {
    /// <summary>
    /// Represents a special placement of an actor as well as providing information for the actor
    /// manager.
    /// </summary>
    public class GgstActor : GgstEntry {
        public override uint Marker => 0;

        public uint Key { get; set; }

        protected override bool Read(DataStream d) {
            if (d.Length != 12) return false;

            Id = d.ReadUInt32();
            // A type word other than 0 fails the read even when the length matches.
            if (d.ReadUInt32() != Marker) return false;

            Key = d.ReadUInt32();

            return true;
        }

        protected override void Write(DataStream d) {
            d.Write(Id);
            d.Write(Marker);
            d.Write(Key);
        }
    }
}
