/*
 * Extension helpers for sequences, linked lists and observable collections: lazy per-element
 * passes, appending one value, in-place reordering of an ObservableCollection, grouping into
 * dictionaries of lists, index search, projection into lists and building a
 * SerializableDictionary. Both Sort overloads compute the target order with LINQ OrderBy. They
 * then use IndexOfFrom to find each item at or after the slot being filled and move it there with
 * ObservableCollection.Move. The two grouping methods share one pattern: look up the key, create
 * its list on first sight, then append the value.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SandboxLib.Utils;

namespace SandboxLib
{
    public static class ListExt
    {
        /// <summary>
        /// Lazy: the action runs only as the result is enumerated, once per element per
        /// enumeration, and each element is passed through unchanged.
        /// </summary>
        public static IEnumerable<T> Each<T>(this IEnumerable<T> list, Action<T> action)
        {
            foreach (var element in list)
            {
                action(element);
                yield return element;
            }
        }

        /// <summary>
        /// Yields elements while the predicate holds and stops at the first false, so later
        /// elements are neither tested nor returned; e.g. 1, 2, 5, 3 with x &lt; 4 yields 1, 2.
        /// </summary>
        public static IEnumerable<T> Each<T>(this IEnumerable<T> list, Func<T, bool> action)
        {
            foreach (var element in list)
            {
                if (action(element))
                    yield return element;
                else
                    break;
            }
        }

        /// <summary>
        /// Concatenates just a single value to a sequence. 
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <param name="first"></param>
        /// <param name="second"></param>
        /// <returns></returns>
        public static IEnumerable<TSource> Concat<TSource>(this IEnumerable<TSource> first, TSource second)
        {
            return first.Concat(new[] { second });
        }

        public static void Sort<T>(this ObservableCollection<T> collection, IComparer<T> comparer)
        {
            // Moves each item into its sorted slot in turn. The search starts at the current slot, so
            // duplicates keep working because earlier slots are already final.
            var nList = collection.OrderBy(x => x, comparer).ToList();

            // Example: [3,1,2] sorts to [1,2,3]; x=0 finds 1 at index 1 and moves it, giving
            // [1,3,2]; x=1 finds 2 at index 2, giving [1,2,3]; x=2 finds 3 already at 2, so the
            // move changes nothing.
            for (int x = 0; x < nList.Count; x++)
                collection.Move(IndexOfFrom(collection, nList[x], x), x);
        }

        public static void Sort<T>(this ObservableCollection<T> collection, int startIndex, int count, IComparer<T> comparer)
        {
            // Only the range from startIndex is sorted; the search starts at the current slot,
            // so only unplaced items of the range are moved.
            var nList = collection.Skip(startIndex).Take(count).OrderBy(x => x, comparer).ToList();

            // Example: [9,3,1,2] with startIndex 1 and count 3 orders the slice to [1,2,3], then
            // fills slots 1, 2 and 3 the same way, giving [9,1,2,3]; elements outside the range
            // stay where they are.
            for (int x = 0; x < nList.Count; x++)
                collection.Move(IndexOfFrom(collection, nList[x], startIndex + x), startIndex + x);
        }

        /// <summary>
        /// Linear scan from start using the type's default equality; returns -1 when there is no
        /// match at or after start.
        /// </summary>
        private static int IndexOfFrom<T>(ObservableCollection<T> collection, T item, int start)
        {
            var eq = EqualityComparer<T>.Default;
            for (int i = start; i < collection.Count; i++)
                if (eq.Equals(collection[i], item)) return i;
            return -1;
        }

        /// <summary>
        /// Values keep their input order within each key's list; a key's list is created when that
        /// key first occurs.
        /// </summary>
        public static Dictionary<TKey,List<TValue>> GroupByDictionary<T,TKey,TValue>
            (this IEnumerable<T> list,Func<T,TKey> getKeyFunc,Func<T,TValue> getValueFunc)
        {
            var dictionary = new Dictionary<TKey, List<TValue>>();
            foreach (var element in list)
            {
                var key = getKeyFunc(element);
                List<TValue> valueList;
                if (!dictionary.TryGetValue(key, out valueList))
                {
                    valueList = new List<TValue>(1);
                    dictionary.Add(key, valueList);
                }
                valueList.Add(getValueFunc(element));
            }
            return dictionary;
        }

        /// <summary>
        /// Same grouping as GroupByDictionary, but walks nodes from First to the end and passes
        /// each LinkedListNode to the selectors, so they can read neighbouring nodes.
        /// </summary>
        public static Dictionary<TKey, List<TValue>> GroupByDictionaryLL<T, TKey, TValue>
(this LinkedList<T> list, Func<LinkedListNode<T>, TKey> getKeyFunc, Func<LinkedListNode<T>, TValue> getValueFunc)
        {
            var dictionary = new Dictionary<TKey, List<TValue>>();
            var node = list.First;
            while (node != null)
            {
                var key = getKeyFunc(node);
                List<TValue> valueList;
                if (!dictionary.TryGetValue(key, out valueList))
                {
                    valueList = new List<TValue>(1);
                    dictionary.Add(key, valueList);
                }
                valueList.Add(getValueFunc(node));
                node = node.Next;
            }
            return dictionary;
        }

        /// <summary>
        /// Counts the sequence, then reads each position with ElementAt; returns the first index
        /// whose element satisfies the predicate, or -1.
        /// </summary>
        public static int FindIndex<T>(this IEnumerable<T> list, Func<T, bool> action)
        {
            var count = list.Count();
            for (int i = 0; i < count; i++)
            {
                if (action(list.ElementAt(i))) return i;
            }
            return -1;
        }

        public static List<TOut> ToList<TIn, TOut>(this IEnumerable<TIn> source, Func<TIn, TOut> selector)
        {
            return source.Select(selector).ToList();
        }

        /// <summary>
        /// Picked over the IEnumerable overload for List arguments; indexes directly and presizes
        /// the result to the source count.
        /// </summary>
        public static List<TOut> ToList<TIn, TOut>(this List<TIn> list, Func<TIn, TOut> selector)
        {
            var result = new List<TOut>(list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                result.Add(selector(list[i]));
            }
            return result;
        }

        public static SerializableDictionary<TKey, TElement> ToSDictionary<TSource, TKey, TElement>
            (this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, Func<TSource, TElement> elementSelector)
        {
            var result = new SerializableDictionary<TKey, TElement>();
            foreach (var x in source)
            {
                result.Add(keySelector(x), elementSelector(x));
            }
            return result;
        }

    }

}
