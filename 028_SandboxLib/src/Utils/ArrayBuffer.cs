/*
 * A fixed-capacity list over a plain array that never grows. FilledLength counts the live prefix.
 * Clear and RemoveAt only change that count or shift values, leaving old values in the array
 * beyond it.
 */
using System.Collections.Generic;

namespace SandboxLib.Utils
{
    /// <summary>
    /// No protection - so need to check FilledLength before you use an index
    /// </summary>
    public class ArrayBuffer<T>
    {
        public T[] InternalArray;
        public int FilledLength { get; private set; }

        public ArrayBuffer(int maxLength)
        {
            InternalArray = new T[maxLength];
        }

        /// <summary>
        /// Keeps the given array itself, not a copy, and counts it as full, so Add then throws and
        /// Insert does nothing.
        /// </summary>
        public ArrayBuffer(T[] data)
        {
            InternalArray = data;
            FilledLength = data.Length;
        }

        public T this[int index]
        { get { return InternalArray[index]; } set { InternalArray[index] = value; } }

        public void Add(T item)
        {
            // Past capacity, the array write throws IndexOutOfRangeException before FilledLength
            // changes.
            InternalArray[FilledLength] = item;
            FilledLength++;
        }

        public void AddRange(List<T> items)
        {
            for(int i =0;i<items.Count;i ++)
            {
                InternalArray[FilledLength] = items[i];
                FilledLength++;
            }
        }

        public void Clear()
        {
            FilledLength = 0;
        }

        public void RemoveAt(int index)
        {
            for(int i =index;i<FilledLength-1;i++)
            {
                InternalArray[i] = InternalArray[i + 1];
            }
            FilledLength--;
        }

        /// <summary>
        /// Unlike Add, a full buffer makes this a silent no-op. Example: [a, b, c] with Insert(1,
        /// x) moves c, then b, up one slot and gives [a, x, b, c].
        /// </summary>
        public void Insert(int index, T item)
        {
            if (FilledLength >= InternalArray.Length)
            {
                return;
            }

            for (int i = FilledLength-1; i >= index;i--)
            {
                InternalArray[i + 1] = InternalArray[i];
            }
            InternalArray[index] = item;
            FilledLength++;
        }
    }
}
