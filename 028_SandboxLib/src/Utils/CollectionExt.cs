using System;
using System.Collections.Generic;
using System.Linq;

namespace SandboxLib.Utils
{
    public static class CollectionExt
    {
        /// <summary>
        /// The value under the key, or the type's default when the key is absent.
        /// </summary>
        public static TValue LookupOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }

        /// <summary>
        /// Makes room for the count of items without growing again.
        /// </summary>
        public static void SetCapacity<T>(this HashSet<T> set, int capacity)
        {
            set.EnsureCapacity(capacity);
        }

        public static void AddRange<T>(this HashSet<T> set, IEnumerable<T> items)
        {
            set.UnionWith(items);
        }

        /// <summary>
        /// The type's name as written in C#, e.g. "Dictionary&lt;String, List&lt;Int32&gt;&gt;".
        /// </summary>
        public static string PrettyTypeName(this Type type)
        {
            if (!type.IsGenericType)
            {
                return type.Name;
            }

            var name = type.Name.Substring(0, type.Name.IndexOf('`'));
            return name + "<" + string.Join(", ", type.GetGenericArguments().Select(PrettyTypeName)) + ">";
        }
    }
}
