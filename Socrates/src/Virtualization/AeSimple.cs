/*
 * Keeps an event whose type has no dedicated class. It parses only the shared 16-byte header and
 * carries the rest of the body as raw bytes, so the event can be written back unchanged.
 */
using Socrates.IO;

namespace Socrates.Virtualization {
    /// <summary>
    /// Represents an actor event that is not fully understood.
    /// </summary>
    internal class AeSimple : AeEntry {
        private byte[] data;

        public override int ByteLength { get; }

        public override ActorEventType EventType { get; }

        public int Unk1 { get; set; }

        public int Unk2 { get; set; }

        public AeSimple(ActorEventType eventType, int length) {
            ByteLength = length;
            this.EventType = eventType;
        }

        protected override bool Read(DataStream d) {
            // A body shorter than the 16-byte header cannot hold it, so such lengths are rejected,
            // as is any mismatch with the length given at construction.
            if (d.Length != this.ByteLength || this.ByteLength < 16) return false;

            End = d.ReadInt32();
            Unk1 = d.ReadInt32();
            Unk2 = d.ReadInt32();
            Begin = d.ReadInt32();
            this.data = d.ReadBytes(ByteLength - 16);

            return true;
        }

        protected override void Write(DataStream d) {
            d.Write(End);
            d.Write(Unk1);
            d.Write(Unk2);
            d.Write(Begin);
            d.Write(data);
        }
    }
}
