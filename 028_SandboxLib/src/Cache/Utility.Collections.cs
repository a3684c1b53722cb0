/*
 * A multimap from keys to value lists, backed by a dictionary of lists. A key exists only while it
 * holds at least one value, and lookups of absent keys return a shared empty list.
 */
namespace SandboxLib.Cache {
    using System;
    using System.Collections.Generic;

    using Microsoft.Xna.Framework;

    [Serializable]
    public class CacheMap<TKey, TValue> : IEnumerable<KeyValuePair<TKey, List<TValue>>> {
        Dictionary<TKey, List<TValue>> cache;

        /// <summary>
        /// For returns this single instance on every miss for the same TKey/TValue pair, so
        /// anything added to it would appear in every later miss.
        /// </summary>
        public static List<TValue> EmptyList = new List<TValue>(0);

        public CacheMap() {
            cache = new Dictionary<TKey, List<TValue>>();
        }

        public void Add(TKey key, TValue value) {
            List<TValue> list;
            if (this.cache.TryGetValue(key, out list)) {
                list.Add(value);
                return;
            }
            list = new List<TValue>() { value };
            this.cache.Add(key, list);
        }
        /// <summary>
        /// Removes one occurrence of the value, and a list left empty drops its key. A null key
        /// returns early because Dictionary lookups throw on null keys.
        /// </summary>
        public void Remove(TKey key, TValue value) {
            List<TValue> list;
            if (key == null)
                return;
            if (this.cache.TryGetValue(key, out list)) {
                list.Remove(value);
                if (list.Count == 0)
                    this.cache.Remove(key);
            }
        }
        public void Remove(TKey key) {
            if (key == null)
                return;
            this.cache.Remove(key);
        }

        /// <summary>
        /// Runs Remove and then Add, so moving a value to its current key puts it at the end of
        /// that key's list.
        /// </summary>
        public void Move(TKey currentKey, TValue value, TKey newKey) {
            this.Remove(currentKey, value);
            this.Add(newKey, value);
        }


        /// <summary>
        /// Returns the stored list itself, so later Add or Remove calls on this key change what the
        /// returned sequence yields.
        /// </summary>
        public IEnumerable<TValue> For(TKey key) {
            List<TValue> list;
            if (this.cache.TryGetValue(key, out list))
                return list;
            return CacheMap<TKey, TValue>.EmptyList;
        }

        public void Clear() {
            this.cache.Clear();
        }


        #region IEnumerable<KeyValuePair<TKey,List<TValue>>> Members

        public IEnumerator<KeyValuePair<TKey, List<TValue>>> GetEnumerator() {
            return this.cache.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return this.cache.GetEnumerator();
        }

        #endregion
    }
}
