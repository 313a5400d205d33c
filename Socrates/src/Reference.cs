/*
 * Holds a mutable link from the chunk that owns it to another chunk, given by target type, target
 * ID and an application-specific reference number. Each property change raises Changing before and
 * Changed after the field is written, so listeners such as the owning ReferenceCollection can
 * react. Resolving the link walks from that collection to its owner chunk and then to the owner's
 * ChunkCollection.
 */
using Socrates.Collections;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Socrates {
    /// <summary>
    /// This class represents a reference from one chunk to another.
    /// </summary>
    public class Reference : IReferenceInternal, IReference {
        private uint id;
        private Quad quad;
        private uint refID;
        /// <summary>
        /// Guards only subscription and removal through the internal interface events; raising the
        /// events in Set does not take this lock.
        /// </summary>
        private Object objectLock = new Object();
        bool IReference.IsReadOnly => false;

        ReferenceCollection IReferenceInternal.Container { get; set; }

        internal event Delegates.ReferenceChangedCallback Changing;

        internal event Delegates.ReferenceChangedCallback Changed;

        /// <summary>
        /// Constructs a new Reference.
        /// </summary>
        /// <param name="quad">The quad of the target chunk.</param>
        /// <param name="id">The ID of the target chunk.</param>
        /// <param name="refID">The reference ID. This is application dependent.</param>
        public Reference(Quad quad, uint id, uint refID) {
            // Assigned through the properties, but no handlers can be attached yet, so
            // construction raises no events.
            this.Quad = quad;
            this.ID = id;
            this.RefID = refID;
        }

        event Delegates.ReferenceChangedCallback IReferenceInternal.Changing {
            add {
                lock (objectLock) {
                    Changing += value;
                }
            }
            remove {
                lock (objectLock) {
                    Changing -= value;
                }
            }
        }

        event Delegates.ReferenceChangedCallback IReferenceInternal.Changed {
            add {
                lock (objectLock) {
                    Changed += value;
                }
            }
            remove {
                lock (objectLock) {
                    Changed -= value;
                }
            }
        }

        /// <summary>
        /// Equal values are ignored, so reassigning the same target raises neither event.
        /// </summary>
        private void Set<T>(ref T field, T value) {
            if (EqualityComparer<T>.Default.Equals(field, value) == false) {
                Changing?.Invoke(this);
                field = value;
                Changed?.Invoke(this);
            }
        }

        /// <summary>
        /// Gets/sets the ID of the referenced chunk.
        /// </summary>
        public uint ID { get => id; set => Set(ref id, value); }

        /// <summary>
        /// Gets/sets the quad of the referenced chunk.
        /// </summary>
        public Quad Quad { get => quad; set => Set(ref quad, value); }

        /// <summary>
        /// Gets/sets the special reference ID. This numbering can be specific to individual chunk implementations.
        /// </summary>
        public uint RefID { get => refID; set => Set(ref refID, value); }

        /// <summary>
        /// Returns the chunk the reference points to.
        /// </summary>
        /// <returns>The chunk referenced by the reference.</returns>
        public Chunk Dereference() {
            // Any missing link in the chain gives null: no container, an owner that is not in a
            // collection, or no record for the Quad and ID.
            return ((IReferenceInternal)this).Container?.Owner.Container?.GetChunkInfo(quad, id)?.Target;
        }
    }
}
