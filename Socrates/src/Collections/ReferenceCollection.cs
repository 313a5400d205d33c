/*
 * Holds one chunk's outgoing references and reports every insert and removal through the Added and
 * Removed events. ChunkCollection listens to these events to keep its index current. Each item
 * must also implement IReferenceInternal, and its Container is pointed at this collection while it
 * is held. The Get and GetAll helpers dereference each item and filter the results by chunk type.
 */
using Socrates.Delegates;
using Socrates.Virtualization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Socrates.Collections
{
    /// <summary>
    /// References used by a chunk. For internal use only.
    /// </summary>
    public class ReferenceCollection : Collection<IReference>
    {
        /// <summary>
        /// The chunk that makes these references; ChunkCollection reads its Quad and ID as the
        /// source of each indexed reference.
        /// </summary>
        public readonly Chunk Owner;
        internal event ReferenceChangedCallback Added;
        internal event ReferenceChangedCallback Removed;

        internal ReferenceCollection(Chunk owner) => Owner = owner;

        protected sealed override void InsertItem(int index, IReference item)
        {
            // Any other IReference throws, because Container and the events need the internal
            // contract.
            if (item is IReferenceInternal)
            {
                base.InsertItem(index, item);
                (item as IReferenceInternal).Container = this;
                // Raised after Container is set, because listeners read the owner through
                // Container.
                Added?.Invoke(item as IReferenceInternal);
            }
            else throw new Exception("IReference object is missing IReferenceInternal contract.");
        }

        protected override void RemoveItem(int index)
        {
            var item = Items[index];

            if (item is IReferenceInternal)
            {
                base.RemoveItem(index);
                // Raised before Container is cleared, because ChunkCollection's handler reads the
                // owner through Container as well as the reference's Quad, ID and RefID.
                Removed?.Invoke(item as IReferenceInternal);
                (item as IReferenceInternal).Container = null;
            }
            else throw new Exception("IReference object is missing IReferenceInternal contract.");
        }

        protected override void ClearItems()
        {
            // Removes one at a time, so listeners see a Removed event for every reference.
            while (Count > 0)
                RemoveItem(Count - 1);
        }

        protected override void SetItem(int index, IReference item)
        {
            if (item is IReferenceInternal)
            {
                // Replacing an item is done as a removal followed by an insert, so listeners see a
                // Removed and then an Added event.
                RemoveItem(index);
                InsertItem(index, item);
            }
            else throw new Exception("IReference object is missing IReferenceInternal contract.");
        }

        /// <summary>
        /// Gets a chunk reference by referenceID.
        /// </summary>
        /// <typeparam name="TChunk">Chunk type.</typeparam>
        /// <param name="refID">ReferenceID.</param>
        /// <returns>Chunk.</returns>
        public TChunk Get<TChunk>(uint refID) where TChunk : Chunk
        {
            // Several references can share a RefID, so the first one whose target is a TChunk is
            // returned, and default is returned when none is.
            foreach (var a in this.Where(r => r.RefID == refID))
            {
                var c = a.Dereference();
                if (c is TChunk chunk) return chunk;
            }
            return default;
        }

        /// <summary>
        /// Gets the first chunk reference by predicate.
        /// </summary>
        /// <typeparam name="TChunk">Chunk type.</typeparam>
        /// <param name="predicate">Predicate.</param>
        /// <returns>Chunk.</returns>
        public TChunk Get<TChunk>(Predicate<TChunk> predicate) where TChunk : Chunk =>
            this.Select(r => r.Dereference()).OfType<TChunk>().FirstOrDefault(c => predicate(c));

        /// <summary>
        /// Gets all chunk references in order.
        /// </summary>
        /// <typeparam name="TChunk">Chunk type.</typeparam>
        /// <returns>References.</returns>
        public IEnumerable<TChunk> GetAll<TChunk>() where TChunk : Chunk => this.Select(r => r.Dereference()).OfType<TChunk>();

        /// <summary>
        /// Gets all chunk references by predicate.
        /// </summary>
        /// <typeparam name="TChunk">Chunk type.</typeparam>
        /// <param name="predicate">Predicate.</param>
        /// <returns>References.</returns>
        public IEnumerable<TChunk> GetAll<TChunk>(Predicate<TChunk> predicate) where TChunk : Chunk =>
            this.Select(r => r.Dereference()).OfType<TChunk>().Where(c => predicate(c));

        /// <summary>
        /// Sorts the reference collection in the order: RefID, Quad, ID.
        /// </summary>
        public void Sort()
        {
            // The sorted list is built before any slot is overwritten.
            var sorted = Items.OrderBy(r => r.RefID).ThenBy(r => r.Quad).ThenBy(r => r.ID).ToList();

            // Writes Items directly, so no Added or Removed events fire. The set of references is
            // unchanged, so the index stays correct.
            for (var i = 0; i < Items.Count; i++)
                Items[i] = sorted[i];
        }
    }
}
