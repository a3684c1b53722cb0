/*
 * A growable list that exposes its backing array and live count, so callers can read and copy
 * without extra allocation. Add and AddRange grow the array from 0 to 10 and then by doubling.
 * Removing and clearing only shift values or lower FilledLength. Instances can be pooled: Create
 * takes one from a shared pool for an owner or makes and registers a new one, and Free hands it
 * back.
 */
using SandboxLib.Cache;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SandboxLib.Utils
{
    [Serializable]
    public class OpenList<T> : IEnumerable<T>, IEnumerable, IList<T>, ICollection<T>, IGCFreeMember
    {
        /// <summary>
        /// May be longer than FilledLength; entries past it hold stale or default values.
        /// </summary>
        public T[] InternalArray;
        public int FilledLength { get; set; }

        public int Count
        {
            get
            {
                return FilledLength;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        T IList<T>.this[int index]
        {
            get
            {
                return ((IList<T>)InternalArray)[index];
            }

            set
            {
                ((IList<T>)InternalArray)[index] = value;
            }
        }

        /// <summary>
        /// Indexes the whole backing array, not just the live prefix, so an index at or past
        /// FilledLength returns stale data instead of throwing.
        /// </summary>
        public T this[int index]
        { get { return ((IList<T>)InternalArray)[index]; } set { ((IList<T>)InternalArray)[index] = value; } }

        public OpenList() : this(0)
        {
        }

        public OpenList(int initialLength)
        {
            InternalArray = new T[initialLength];
        }

        public OpenList(T[] data)
        {
            InternalArray = data;
            FilledLength = data.Length;
        }

        /// <summary>
        /// Array.Resize keeps existing contents, and a larger array is never shrunk.
        /// </summary>
        public void SetMinCapacity(int count)
        {
            if (InternalArray.Length < count)
            {
                System.Array.Resize<T>(ref InternalArray, count);
            }
        }

        /// <summary>
        /// dest must already have room for FilledLength items, or Array.Copy throws.
        /// </summary>
        public void CopyFilledArrayTo(OpenList<T> dest)
        {
            //Assumed that Filled Data is at the start of the array
            System.Array.Copy(InternalArray, dest.InternalArray, FilledLength);
            // Sets dest.FilledLength to this list's count, so any old tail in a longer destination
            // is no longer live.
            dest.FilledLength = FilledLength;
        }

        public OpenList<T> MakeCopy(IGCFreeOwner owner)
        {
            // A pooled list may come back with an old FilledLength; CopyFilledArrayTo resets it
            // to this list's count.
            OpenList<T> copy = OpenList<T>.Create(owner, FilledLength, true);
            CopyFilledArrayTo(copy);
            return copy;
        }

        public void Add(T item)
        {
            // An empty array is handled separately because doubling a length of 0 would leave it
            // at 0.
            if (InternalArray.Length == 0)
            {
                System.Array.Resize<T>(ref InternalArray, 10);
            }
            else if (FilledLength >= InternalArray.Length)
            {
                System.Array.Resize<T>(ref InternalArray, InternalArray.Length * 2);
            }

            InternalArray[FilledLength] = item;
            FilledLength++;
        }

        public void AddRange(List<T> items)
        {
            //So only resize up one power of 2 (but to the correct size)
            int newLength = InternalArray.Length == 0 ? 10 : InternalArray.Length;
            // Example: capacity 10 with 8 filled and 25 items added needs 33, so newLength goes
            // 10, 20, 40 and the array is resized once.
            while (newLength < this.FilledLength + items.Count)
            {
                newLength *= 2;
            }
            if (newLength != InternalArray.Length)
            {
                System.Array.Resize<T>(ref InternalArray, newLength);
            }

            for (int i = 0; i < items.Count; i++)
            {
                InternalArray[FilledLength] = items[i];
                FilledLength++;
            }
        }

        public void AddRange(T[] items)
        {
            //So only resize up one power of 2 (but to the correct size)
            int newLength = InternalArray.Length == 0 ? 10 : InternalArray.Length;
            while (newLength < this.FilledLength + items.Length)
            {
                newLength *= 2;
            }
            if (newLength != InternalArray.Length)
            {
                System.Array.Resize<T>(ref InternalArray, newLength);
            }

            for (int i = 0; i < items.Length; i++)
            {
                InternalArray[FilledLength] = items[i];
                FilledLength++;
            }
        }

        /// <summary>
        /// Goes through Add one item at a time, so a long sequence can cause several resizes.
        /// </summary>
        public void AddRange(IEnumerable<T> items)
        {
            foreach (T i in items)
                Add(i);
        }

        public void Clear()
        {
            FilledLength = 0;
        }

        /// <summary>
        /// Entries after index move down one, and the vacated last slot keeps its old value.
        /// </summary>
        public void RemoveAt(int index)
        {
            for (int i = index; i < FilledLength - 1; i++)
            {
                InternalArray[i] = InternalArray[i + 1];
            }
            FilledLength--;
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < FilledLength; i++)
            {
                yield return InternalArray[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            for (int i = 0; i < FilledLength; i++)
            {
                yield return InternalArray[i];
            }
        }

        /// <summary>
        /// Calls Equals on each stored element, so a null element of a reference type throws
        /// NullReferenceException when reached.
        /// </summary>
        public int IndexOf(T item)
        {
            for (var i = 0; i < FilledLength; i++)
                if (InternalArray[i].Equals(item))
                    return i;

            return -1;
        }

        /// <summary>
        /// Insert, CopyTo and Remove always throw NotSupportedException, so IList callers that rely
        /// on them fail.
        /// </summary>
        public void Insert(int index, T item)
        {
            throw new NotSupportedException();
        }

        public bool Contains(T item)
        {
            for (var i = 0; i < FilledLength; i++)
                if (InternalArray[i].Equals(item))
                    return true;

            return false;
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            throw new NotSupportedException();
        }

        public bool Remove(T item)
        {
            throw new NotSupportedException();
        }

        #region Object Pool - Garbage Collection Pruning

        private static GCFreeMemberPool<OpenList<T>> Pool = new GCFreeMemberPool<OpenList<T>>(100000);
        public IGCFreeOwner Owner { get; set; }

        /// <summary>
        /// resetNewToZero clears a reused list's whole array to default values.
        /// </summary>
        public static OpenList<T> Create(IGCFreeOwner owner, int initialCapacity, bool ensureCapacity = true, bool resetNewToZero = false)
        {
            // Pool.Get is given the owner. When it returns null, a new list is created at
            // initialCapacity and registered with that owner.
            OpenList<T> ret = Pool.Get(owner);
            if (ret == null)
            {
                ret = new OpenList<T>(initialCapacity);
                owner.AddMember(ret);
            }
            else
            {
                // Only reused lists are adjusted here, and their FilledLength and contents stay as
                // they were unless resetNewToZero clears the slots.
                if (ensureCapacity)
                    ret.SetMinCapacity(initialCapacity);
                if (resetNewToZero)
                    Array.Clear(ret.InternalArray, 0, ret.InternalArray.Length);
            }
            return ret;
        }

        /// <summary>
        /// Returns this list to the shared pool. The caller must stop using it afterwards, because
        /// Create may hand it out again.
        /// </summary>
        public void Free()
        {
            Pool.Free(this);
        }

        #endregion Object Pool
    }
}
