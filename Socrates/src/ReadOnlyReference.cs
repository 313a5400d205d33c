/*
 * Describes a fixed link to a chunk by type and ID, with an application-specific reference number.
 * Every setter throws ReadOnlyException, and resolving the link goes through the ChunkCollection
 * assigned to Collection.
 */
using Socrates.Collections;
using System.Linq;

namespace Socrates {
    /// <summary>
    /// This class represents an read only reference from one chunk to another.
    /// </summary>
    internal class ReadOnlyReference : IReference {
        private uint id;
        private Quad quad;
        private uint refID;
        /// <summary>
        /// Reported through the interface so callers can tell this kind from the editable Reference
        /// before they try to change it.
        /// </summary>
        bool IReference.IsReadOnly => true;

        /// <summary>
        /// Gets/sets the chunk collection containing the referenced chunk.
        /// </summary>
        internal ChunkCollection Collection { get; set; }

        /// <summary>
        /// Constructs a new Reference.
        /// </summary>
        /// <param name="quad">The quad of the target chunk.</param>
        /// <param name="id">The ID of the target chunk.</param>
        /// <param name="refID">The reference ID. This is application dependent.</param>
        public ReadOnlyReference(Quad quad, uint id, uint refID) {
            this.quad = quad;
            this.id = id;
            this.refID = refID;
        }

        /// <summary>
        /// Gets/sets the ID of the referenced chunk.
        /// </summary>
        public uint ID { get => id; set => throw new System.Data.ReadOnlyException(); }

        /// <summary>
        /// Gets/sets the quad of the referenced chunk.
        /// </summary>
        public Quad Quad { get => quad; set => throw new System.Data.ReadOnlyException(); }

        /// <summary>
        /// Gets/sets the special reference ID. This numbering can be specific to individual chunk implementations.
        /// </summary>
        public uint RefID { get => refID; set => throw new System.Data.ReadOnlyException(); }

        /// <summary>
        /// Returns the chunk the reference points to.
        /// </summary>
        /// <returns>The chunk referenced by the reference.</returns>
        public Chunk Dereference() {
            // Looks up the collection's record for the stored Quad and ID; when no record exists
            // the result is null rather than an exception.
            return Collection.GetChunkInfo(quad, id)?.Target;
        }
    }
}
