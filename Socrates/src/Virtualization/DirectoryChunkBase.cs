/*
 * Provides list behaviour for chunks that hold a list of entries, backed by a List<T> that
 * subclasses reach through Items. Every public change goes through the virtual InsertItem,
 * RemoveItem, SetItem and ClearItems, so a subclass can react to edits in one place. The
 * non-generic IList members take object values but silently ignore anything that is not a T,
 * including null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Socrates.Virtualization
{
    public abstract class DirectoryChunkBase<T> : VirtualChunk, IList<T>, IList
    {
        [NonSerialized]
        private Object _syncRoot;

        protected DirectoryChunkBase()
        {
            Items = new List<T>();
        }

        /// <summary>
        /// The getter relies on the list's own range check; the setter checks first, so SetItem
        /// overrides always see a valid index.
        /// </summary>
        public T this[int index]
        {
            get
            {
                return Items[index];
            }
            set
            {
                if (index < 0 || index >= Items.Count)
                {
                    throw new ArgumentOutOfRangeException();
                }
                SetItem(index, value);
            }
        }

        public int Count
        {
            get { return Items.Count; }
        }

        /// <summary>
        /// Subclass Read methods fill and clear this list directly, which bypasses the virtual
        /// hooks.
        /// </summary>
        protected IList<T> Items { get; private set; }

        public void Add(T item)
        {
            // Appending is an insert at the end, so InsertItem overrides see every add.
            InsertItem(Items.Count, item);
        }

        public void Clear()
        {
            ClearItems();
        }

        public bool Contains(T item)
        {
            return Items.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            Items.CopyTo(array, arrayIndex);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        public int IndexOf(T item)
        {
            return Items.IndexOf(item);
        }

        public void Insert(int index, T item)
        {
            // Insert allows index == Count, which appends.
            if (index < 0 || index > Items.Count)
            {
                throw new ArgumentOutOfRangeException();
            }
            InsertItem(index, item);
        }

        public bool Remove(T item)
        {
            // Removes only the first match, found with the list's equality.
            var index = Items.IndexOf(item);
            if (index < 0)
                return false;

            RemoveItem(index);
            return true;
        }

        public void RemoveAt(int index)
        {
            // Unlike Insert, index Count is out of range here.
            if (index < 0 || index >= Items.Count)
            {
                throw new ArgumentOutOfRangeException();
            }
            RemoveItem(index);
        }

        /// <summary>
        /// Overriding one of these hooks changes every public path that clears, inserts, removes or
        /// sets.
        /// </summary>
        protected virtual void ClearItems()
        {
            Items.Clear();
        }

        protected virtual void InsertItem(int index, T item)
        {
            Items.Insert(index, item);
        }

        protected virtual void RemoveItem(int index)
        {
            Items.RemoveAt(index);
        }

        protected virtual void SetItem(int index, T item)
        {
            Items[index] = item;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        int IList.Add(object value)
        {
            // A value that is not a T is skipped, yet the call still returns Count − 1, the index
            // of the current last item.
            if (value is T)
                Add((T)value);
            return Count - 1;
        }

        bool IList.Contains(object value)
        {
            if (value is T)
                return Contains((T)value);
            else
                return false;
        }

        int IList.IndexOf(object value)
        {
            if (value is T)
            {
                return IndexOf((T)value);
            }
            else
                return -1;
        }

        void IList.Insert(int index, object value)
        {
            // Values that are not a T are dropped without error.
            if (value is T)
                Insert(index, (T)value);
        }

        void IList.Remove(object value)
        {
            if (value is T)
                Remove((T)value);
        }

        void IList.RemoveAt(int index)
        {
            RemoveAt(index);
        }

        void ICollection.CopyTo(Array array, int index)
        {
            // The target must be a zero-based one-dimensional array with room for Count items
            // starting at index.
            if (array == null || array.Rank != 1 || array.GetLowerBound(0) != 0 || index < 0 || (array.Length - index) < Count)
            {
                throw new ArgumentException();
            }
            T[] tArray = array as T[];

            if (tArray != null)
            {
                Items.CopyTo(tArray, index);
            }
            else
            {
                // Catch the obvious case assignment will fail.
                // We can't find all possible problems by doing the check though.
                // For example, if the element type of the Array is derived from T,
                // we can't figure out if we can successfully copy the element beforehand.
                Type targetType = array.GetType().GetElementType();
                Type sourceType = typeof(T);
                // For example, T of string and an int[] target are unrelated in both directions
                // and fail here.
                if (!(targetType.IsAssignableFrom(sourceType) || sourceType.IsAssignableFrom(targetType)))
                {
                    throw new InvalidCastException();
                }

                // We can't cast array of value type to object[], so we don't find such situation here.
                Object[] objects = array as Object[];
                if (objects == null)
                {
                    throw new InvalidCastException();
                }

                int count = Items.Count;
                for (int i = 0; i < count; i++)
                {
                    // Each store is checked by the runtime, so an element that does not fit the
                    // array's actual element type throws ArrayTypeMismatchException partway
                    // through the copy.
                    objects[index++] = Items[i];
                }
            }
        }

        bool ICollection<T>.IsReadOnly
        {
            get { return Items.IsReadOnly; }
        }

        bool IList.IsReadOnly
        {
            get { return Items.IsReadOnly; }
        }

        bool IList.IsFixedSize
        {
            get { return ((IList)Items).IsFixedSize; }
        }

        int ICollection.Count
        {
            get { return Items.Count; }
        }

        object ICollection.SyncRoot
        {
            get
            {
                if (_syncRoot == null)
                {
                    // Shares the backing list's SyncRoot when it has one, as List<T> does, so
                    // locking either object locks the same thing.
                    if (Items is ICollection c)
                    {
                        _syncRoot = c.SyncRoot;
                    }
                    else
                    {
                        // CompareExchange ensures that callers racing here all end up with the
                        // same new lock object.
                        System.Threading.Interlocked.CompareExchange(ref _syncRoot, new Object(), null);
                    }
                }
                return _syncRoot;
            }
        }

        bool ICollection.IsSynchronized
        {
            // Nothing here is synchronised; callers must lock SyncRoot themselves.
            get { return false; }
        }

        object IList.this[int index]
        {
            get
            {
                return Items[index];
            }
            set
            {
                // Non-T values are ignored; T values go through the range-checked indexer and
                // SetItem.
                if (value is T)
                    this[index] = (T)value;
            }
        }
    }
}
