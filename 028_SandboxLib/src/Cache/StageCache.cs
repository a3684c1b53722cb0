/*
 * Reuses collection instances and owned objects so they need not be allocated again. GCFreeOwner
 * and GCFreeOwnerDestructable collect members registered through AddMember and call Free on each
 * when freed, and GCFreeMemberPool hands stored items to an owner and takes them back up to a cap.
 * SortedCacheExtensions and CacheExtensions keep static per-type pools of cleared List,
 * Dictionary, Stack and HashSet instances (plus OpenList in the sorted variant): a Get call takes
 * one out or allocates a new one, and a Free call clears one and stores it, with both locking the
 * pool dictionary they use. FreeStore keeps entries in an array whose slots below freePointer are
 * in use and whose later slots wait for reuse.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SandboxLib.Utils;

namespace SandboxLib.Cache {
	/// <summary>
	/// An owner that also carries a string tag, stored exactly as passed in.
	/// </summary>
	public class TaggedGCFreeOwner : GCFreeOwner {
		public readonly string Tag;

		public TaggedGCFreeOwner(string tag) {
			Tag = tag;
		}
	}

	/// <summary>
	/// Members holds every member passed to AddMember in insertion order, and AddMember also sets
	/// the member's Owner to this instance. FreeMembers and FreeMember lock on the instance itself.
	/// </summary>
	public class GCFreeOwner : BaseId, IGCFreeOwner, IDisposable {
		public readonly List<IGCFreeMember> Members;
		
		public GCFreeOwner() {
			// Starts with room for 32 members, and the list grows past that as needed.
			Members = new List<IGCFreeMember>(32);
		}

		public void AddMember(IGCFreeMember member) {
			Members.Add(member);
			member.Owner = this;
		}

		/// <summary>
		/// Calls Free on each member in insertion order, then empties the list, so a second
		/// FreeMembers or Dispose call finds nothing to free.
		/// </summary>
		public void FreeMembers() {
			lock (this) {
				for (int i = 0; i < Members.Count; i++) {
					Members[i].Free();
				}
				Members.Clear();
			}
		}

		/// <summary>
		/// A null member is ignored. Free runs before removal, so a member not in the list is still
		/// freed, and Remove drops only the first matching entry.
		/// </summary>
		public void FreeMember(IGCFreeMember member) {
			lock (this) {
				if (member != null) {
					member.Free();
					Members.Remove(member);
				}
			}
		}

		/// <summary>
		/// Disposing frees all members, so a using block releases them when it exits.
		/// </summary>
		public void Dispose() {
			FreeMembers();
		}
	}

	/// <summary>
	/// Keeps the same member bookkeeping as GCFreeOwner but takes no lock in FreeMembers or
	/// FreeMember, so calls from several threads need outside synchronization.
	/// </summary>
	public class GCFreeOwnerDestructable : BaseId, IGCFreeOwner, IDisposable {
		public readonly List<IGCFreeMember> Members;

		public GCFreeOwnerDestructable() {
			Members = new List<IGCFreeMember>(32);
		}

		public void AddMember(IGCFreeMember member) {
			Members.Add(member);
			member.Owner = this;
		}

		public void FreeMembers() {
			for (int i = 0; i < Members.Count; i++) {
				Members[i].Free();
			}
			Members.Clear();
		}

		public void FreeMember(IGCFreeMember member) {
			if (member != null) {
				member.Free();
				Members.Remove(member);
			}
		}

		public void Dispose() {
			FreeMembers();
		}
	}

	/// <summary>
	/// Stores items given to Free and hands them out through Get, keeping at most MaxCount of them.
	/// </summary>
	public class GCFreeMemberPool<T>
		where T : IGCFreeMember
	{
		public readonly int MaxCount;
		private readonly List<T> items;

		public GCFreeMemberPool(int initialandMaxCount) {
			this.MaxCount = initialandMaxCount;
			this.items = new List<T>(initialandMaxCount);
		}

		public GCFreeMemberPool(int initialCount, int maxCount) {
			this.MaxCount = maxCount;
			this.items = new List<T>(initialCount);
		}

		/// <summary>
		/// Takes the most recently freed item from the end of the list, which avoids shifting, and
		/// registers it with the owner. When the pool is empty it returns default(T), which is null
		/// for reference types, and the owner is left untouched.
		/// </summary>
		public T Get(IGCFreeOwner owner) {
			lock (this) {
				if (this.items.Count > 0) {
					int index = this.items.Count - 1;
					T item = this.items[index];
					this.items.RemoveAt(index);
					owner.AddMember(item);
					return item;
				}
				else {
					return default(T);
				}
			}
		}

		/// <summary>
		/// The item is cleared whether or not it is kept, and once MaxCount items are stored,
		/// further items are not added. Nothing checks whether the item is already stored.
		/// </summary>
		public void Free(T item) {
			lock (this) {
				item.Clear();

				if (this.items.Count < this.MaxCount) {
					this.items.Add(item);
				}
			}
		}
	}

	/// <summary>
	/// Each per-type pool is kept in ascending order of a size key held in a parallel list, so Get
	/// can pick the stored instance closest to the requested capacity.
	/// </summary>
	public static class SortedCacheExtensions {

		/// <summary>
		/// Allocation counts per cache kind and type. The int key is 0 for lists, 1 for
		/// dictionaries, 2 for stacks, 3 for hash sets and 4 for open lists, which matches the
		/// index order used in PrintStats.
		/// </summary>
		private static Dictionary<int, Dictionary<Type, int>> newCounts = new Dictionary<int, Dictionary<Type, int>>();
		/// <summary>
		/// Creates the inner dictionary and the entry on first use, so the first allocation of a
		/// type records 1 and each later one adds 1.
		/// </summary>
		private static void AddNewCount(int id, Type type) {
			Dictionary<Type, int> ids;
			if (!newCounts.TryGetValue(id, out ids)) {
				ids = new Dictionary<Type, int>();
				newCounts.Add(id, ids);
			}
			int value;
			if (!ids.TryGetValue(type, out value)) {
				ids.Add(type, 1);
			}
			else {
				ids[type] = value + 1;
			}
		}

		/// <summary>
		/// A per-type pool stops accepting instances once it holds this many.
		/// </summary>
		private const int MAX_COUNT = 500;
		
		/// <summary>
		/// listCache holds the stored lists for each element type, and listCapacities holds the
		/// capacity recorded for each one at the same index, in ascending order. Every insert and
		/// removal must touch both lists at the same index.
		/// </summary>
		private static Dictionary<Type, List<object>> listCache = new Dictionary<Type, List<object>>();
		private static Dictionary<Type, List<int>> listCapacities = new Dictionary<Type, List<int>>();
		/// <summary>
		/// When nothing is stored for T, a new list with the requested capacity is allocated and
		/// counted.
		/// </summary>
		public static List<T> GetList<T>(int capacity) {
			lock (listCache) {
				var type = typeof(T);
				List<object> lit;
				if (!listCache.TryGetValue(type, out lit) || lit.Count == 0) {
					AddNewCount(0, type);
					var l = new List<T>(capacity);
					return l;
				}
				var caps = listCapacities[type];
				// BinarySearch on the ascending keys finds an exact match, or through its
				// complement the first larger key; if every key is smaller, the last and largest
				// is used. Example: keys [8, 32, 128] and a request for 20 give ~index = 1, the 32
				// list; a request for 200 gives 3, clamped to 2, the 128 list. The returned list
				// can therefore have less capacity than requested.
				var index = caps.BinarySearch(capacity);
				if (index < 0) {
					index = ~index;
					if (index >= caps.Count) index = caps.Count - 1;
				}
				// The instance and its key are removed at the same index so the two lists stay
				// aligned.
				var v = lit[index] as List<T>;
				lit.RemoveAt(index);
				caps.RemoveAt(index);
				return v;
			}
		}
		
		/// <summary>
		/// The first free of a type creates both pool lists, and later frees are not stored once
		/// 500 are held. The list is ranked by its Capacity, which Clear leaves unchanged.
		/// </summary>
		public static void SortedFree<T>(this List<T> list) {
			lock (listCache) {
				var type = typeof(T);
				List<object> l;
				List<int> caps;
				if (!listCache.TryGetValue(type, out l)) {
					l = new List<object>(5);
					caps = new List<int>(5);
					listCache.Add(type, l);
					listCapacities.Add(type, caps);
				}
				else {
					if (l.Count >= MAX_COUNT) return;
					caps = listCapacities[type];
				}
				// An equal key inserts at the found index and otherwise at the complement, which
				// keeps keys ascending. Example: keys [8, 32] and capacity 16 insert at index 1.
				var index = caps.BinarySearch(list.Capacity);
				if (index < 0) {
					index = Math.Min(~index, caps.Count);
				}
				l.Insert(index, list);
				caps.Insert(index, list.Capacity);
				list.Clear();
			}
		}

		private static Dictionary<Type, List<object>> dictCache = new Dictionary<Type, List<object>>();
		private static Dictionary<Type, List<int>> dictCapacities = new Dictionary<Type, List<int>>();
		/// <summary>
		/// The pool is keyed by the closed dictionary type, so each key/value pairing has its own
		/// pool. Selection follows the same nearest-fit rule as GetList.
		/// </summary>
		public static Dictionary<TKey, TVal> GetDictionary<TKey, TVal>(int capacity) {
			lock (dictCache) {
				var type = typeof(Dictionary<TKey, TVal>);
				List<object> lit;
				if (!dictCache.TryGetValue(type, out lit) || lit.Count == 0) {
					AddNewCount(1, type);
					var l = new Dictionary<TKey, TVal>(capacity);
					return l;
				}

				var caps = dictCapacities[type];
				var index = caps.BinarySearch(capacity);
				if (index < 0) {
					index = ~index;
					if (index >= caps.Count) index = caps.Count - 1;
				}
				var v = lit[index] as Dictionary<TKey, TVal>;
				lit.RemoveAt(index);
				caps.RemoveAt(index);
				return v;
			}
		}

		/// <summary>
		/// Unlike the list pool, a dictionary is ranked by the entry count it had before Clear, not
		/// by its capacity.
		/// </summary>
		public static void SortedFree<TKey, TVal>(this Dictionary<TKey, TVal> dict) {
			lock (dictCache) {
				var type = typeof(Dictionary<TKey, TVal>);
				List<object> l;
				List<int> caps;
				if (!dictCache.TryGetValue(type, out l)) {
					l = new List<object>(5);
					caps = new List<int>(5);
					dictCache.Add(type, l);
					dictCapacities.Add(type, caps);
				}
				else {
					if (l.Count >= MAX_COUNT) return;
					caps = dictCapacities[type];
				}
				// Count is read before Clear runs further down, because Clear would make it 0.
				var count = dict.Count;
				var index = caps.BinarySearch(count);
				if (index < 0) {
					index = Math.Min(~index, caps.Count);
				}
				l.Insert(index, dict);
				caps.Insert(index, count);
				dict.Clear();
			}
		}

		private static Dictionary<Type, List<object>> stackCache = new Dictionary<Type, List<object>>();
		private static Dictionary<Type, List<int>> stackCapacities = new Dictionary<Type, List<int>>();
		/// <summary>
		/// Same nearest-fit selection as GetList, with its own pool and lock.
		/// </summary>
		public static Stack<T> GetStack<T>(int capacity) {
			lock (stackCache) {
				var type = typeof(T);
				List<object> lit;
				if (!stackCache.TryGetValue(type, out lit) || lit.Count == 0) {
					AddNewCount(2, type);
					var l = new Stack<T>(capacity);
					return l;
				}

				var caps = stackCapacities[type];
				var index = caps.BinarySearch(capacity);
				if (index < 0) {
					index = ~index;
					if (index >= caps.Count) index = caps.Count - 1;
				}
				var v = lit[index] as Stack<T>;
				lit.RemoveAt(index);
				caps.RemoveAt(index);
				return v;
			}
		}

		/// <summary>
		/// A stack is ranked by the element count it had before Clear, as in the dictionary pool.
		/// </summary>
		public static void SortedFree<T>(this Stack<T> list) {
			lock (stackCache) {
				var type = typeof(T);
				List<object> l;
				List<int> caps;
				if (!stackCache.TryGetValue(type, out l)) {
					l = new List<object>(5);
					caps = new List<int>(5);
					stackCache.Add(type, l);
					stackCapacities.Add(type, caps);
				}
				else {
					if (l.Count >= MAX_COUNT) return;
					caps = stackCapacities[type];
				}
				var count = list.Count;
				var index = caps.BinarySearch(count);
				if (index < 0) {
					index = Math.Min(~index, caps.Count);
				}
				l.Insert(index, list);
				caps.Insert(index, count);
				list.Clear();
			}
		}

		private static Dictionary<Type, List<object>> hashsetCache = new Dictionary<Type, List<object>>();
		private static Dictionary<Type, List<int>> hashsetCapacities = new Dictionary<Type, List<int>>();
		/// <summary>
		/// A new set is created empty and then sized through SetCapacity.
		/// </summary>
		public static HashSet<T> GetHashSet<T>(int capacity) {
			lock (hashsetCache) {
				var type = typeof(T);
				List<object> lit;
				if (!hashsetCache.TryGetValue(type, out lit) || lit.Count == 0) {
					AddNewCount(3, type);
					var l = new HashSet<T>();
					l.SetCapacity(capacity);
					return l;
				}

				var caps = hashsetCapacities[type];
				var index = caps.BinarySearch(capacity);
				if (index < 0) {
					index = ~index;
					if (index >= caps.Count) index = caps.Count - 1;
				}
				var v = lit[index] as HashSet<T>;
				lit.RemoveAt(index);
				caps.RemoveAt(index);
				return v;
			}
		}

		/// <summary>
		/// A set is ranked by the element count it had before Clear.
		/// </summary>
		public static void SortedFree<T>(this HashSet<T> list) {
			lock (hashsetCache) {
				var type = typeof(T);
				List<object> l;
				List<int> caps;
				if (!hashsetCache.TryGetValue(type, out l)) {
					l = new List<object>(5);
					caps = new List<int>(5);
					hashsetCache.Add(type, l);
					hashsetCapacities.Add(type, caps);
				}
				else {
					if (l.Count >= MAX_COUNT) return;
					caps = hashsetCapacities[type];
				}
				var count = list.Count;
				var index = caps.BinarySearch(count);
				if (index < 0) {
					index = Math.Min(~index, caps.Count);
				}
				l.Insert(index, list);
				caps.Insert(index, count);
				list.Clear();
			}
		}

		private static Dictionary<Type, List<object>> openListCache = new Dictionary<Type, List<object>>();
		private static Dictionary<Type, List<int>> openListCapacities = new Dictionary<Type, List<int>>();
		/// <summary>
		/// A new list is built with the requested capacity. A reused list is passed to
		/// SetMinCapacity only when ensureCapacity is true, which matters because the nearest
		/// stored list can be smaller than requested.
		/// </summary>
		public static OpenList<T> GetOpenList<T>(int capacity, bool ensureCapacity) {
			lock (openListCache) {
				var type = typeof(T);
				List<object> lit;
				if (!openListCache.TryGetValue(type, out lit) || lit.Count == 0) {
					AddNewCount(4, type);
					var l = new OpenList<T>(capacity);
					return l;
				}

				var caps = openListCapacities[type];
				var index = caps.BinarySearch(capacity);
				if (index < 0) {
					index = ~index;
					if (index >= caps.Count) index = caps.Count - 1;
				}
				var v = lit[index] as OpenList<T>;
				lit.RemoveAt(index);
				caps.RemoveAt(index);
				if (ensureCapacity) v.SetMinCapacity(capacity);
				return v;
			}
		}

		/// <summary>
		/// Unlike the other SortedFree methods, Clear runs before the pool-size check, so the list
		/// is cleared even when it is then not stored. It is ranked by the length of its
		/// InternalArray.
		/// </summary>
		public static void SortedFree<T>(this OpenList<T> list) {
			lock (openListCache) {
				var type = typeof(T);
				list.Clear();
				List<object> l;
				List<int> caps;
				if (!openListCache.TryGetValue(type, out l)) {
					l = new List<object>(5);
					caps = new List<int>(5);
					openListCache.Add(type, l);
					openListCapacities.Add(type, caps);
				}
				else {
					if (l.Count >= MAX_COUNT) return;
					caps = openListCapacities[type];
				}
				var index = caps.BinarySearch(list.InternalArray.Length);
				if (index < 0) {
					index = Math.Min(~index, caps.Count);
				}
				l.Insert(index, list);
				caps.Insert(index, list.InternalArray.Length);
			}
		}

		/// <summary>
		/// Builds one section per cache kind, listing for each stored type the pool list's
		/// Capacity, the allocation count and the largest stored size key, then overwrites a file
		/// two directories above the working directory. names, caches and capacitiess share index
		/// order, and i doubles as the newCounts kind id.
		/// </summary>
		public static void PrintStats() {
			string[] names = { "listCache", "dictCache", "stackCache", "hashsetCache", "openListCache" };
			var caches = new Dictionary<Type, List<object>>[] { listCache, dictCache, stackCache, hashsetCache, openListCache };
			var capacitiess = new Dictionary<Type, List<int>>[] { listCapacities, dictCapacities, stackCapacities, hashsetCapacities, openListCapacities };
			var sb = new System.Text.StringBuilder();
			for (int i = 0; i < names.Length; i++) {
				sb.AppendLine("Cache Type: " + names[i]);
				var cache = caches[i];
				var capacities = capacitiess[i];
				foreach (var kvp in cache) {
					var capacity = capacities[kvp.Key];
					sb.AppendFormat(
						"Capacity: {0}, New'ed: {1}, Max Avail Inst Capacity: {2}, Type: {3}",
						kvp.Value.Capacity.ToString().PadLeft(7),
						newCounts[i][kvp.Key].ToString().PadLeft(7),
						(capacity.Count == 0 ? 0 : capacity.Max()).ToString().PadLeft(7),
						kvp.Key.PrettyTypeName()
					);
					sb.AppendLine();
				}
				sb.AppendLine("----------------------------------------");
			}
			var text = sb.ToString();
			System.IO.File.WriteAllText("../../SORTED_CACHE_EXTS.txt", text);
		}

	}

	/// <summary>
	/// Each per-type pool here is used as a stack of cleared instances, so Get returns the most
	/// recently freed one whatever capacity was requested.
	/// </summary>
	public static class CacheExtensions {

		private static Dictionary<int, Dictionary<Type, int>> newCounts = new Dictionary<int, Dictionary<Type, int>>();
		private static void AddNewCount(int id, Type type) {
			Dictionary<Type, int> ids;
			if (!newCounts.TryGetValue(id, out ids)) {
				ids = new Dictionary<Type, int>();
				newCounts.Add(id, ids);
			}
			int value;
			if (!ids.TryGetValue(type, out value)) {
				ids.Add(type, 1);
			}
			else {
				ids[type] = value + 1;
			}
		}

		/// <summary>
		/// Drops every stored instance, while the allocation counts in newCounts are kept.
		/// </summary>
		public static void Clear() {
			listCache.Clear();
			dictCache.Clear();
			stackCache.Clear();
			hashsetCache.Clear();
		}

		private const int MAX_COUNT = 500;

		private static Dictionary<Type, List<object>> listCache = new Dictionary<Type, List<object>>();
		/// <summary>
		/// Declared as an extension on int, so it can be called as 16.GetList&lt;T&gt;(). The
		/// capacity is used only when a new list has to be made.
		/// </summary>
		public static List<T> GetList<T>(this int capacity) {
			lock (listCache) {
				var type = typeof(T);
				List<object> lit;
				if (!listCache.TryGetValue(type, out lit) || lit.Count == 0) {
					AddNewCount(0, type);
					var l = new List<T>(capacity);
					return l;
				}
				else {
				    var v = lit[lit.Count - 1] as List<T>;
					lit.RemoveAt(lit.Count - 1);
					return v;
				}
			}
		}
		/// <summary>
		/// Clears the list and pushes it unless 500 are already stored for T. The caller must stop
		/// using it, because the next GetList can hand it out again.
		/// </summary>
		public static void Free<T>(this List<T> list) {
			lock (listCache) {
				var type = typeof(T);
				List<object> l;
				if (!listCache.TryGetValue(type, out l)) {
					l = new List<object>(5);
					listCache.Add(type, l);
				}
				else {
					if (l.Count >= MAX_COUNT) return;
				}
				list.Clear();
				l.Add(list);
			}
		}

		private static Dictionary<Type, List<object>> dictCache = new Dictionary<Type, List<object>>();
		/// <summary>
		/// The pool is keyed by the closed dictionary type, so each key/value pairing is pooled
		/// separately.
		/// </summary>
		public static Dictionary<TKey, TVal> GetDictionary<TKey, TVal>(int capacity) {
			lock (dictCache) {
				var type = typeof(Dictionary<TKey, TVal>);
				List<object> lit;
				if (!dictCache.TryGetValue(type, out lit) || lit.Count == 0) {
					AddNewCount(1, type);
					var l = new Dictionary<TKey, TVal>(capacity);
					return l;
				}
				else {
					var v = lit[lit.Count - 1] as Dictionary<TKey, TVal>;
					lit.RemoveAt(lit.Count - 1);
					return v;
				}
			}
		}
		public static void Free<TKey, TVal>(this Dictionary<TKey, TVal> dict) {
			lock (dictCache) {
				var type = typeof(Dictionary<TKey, TVal>);
				List<object> l;
				if (!dictCache.TryGetValue(type, out l)) {
					l = new List<object>(5);
					dictCache.Add(type, l);
				}
				else {
					if (l.Count >= MAX_COUNT) return;
				}
				dict.Clear();
				l.Add(dict);
			}
		}

		private static Dictionary<Type, List<object>> stackCache = new Dictionary<Type, List<object>>();
		public static Stack<T> GetStack<T>(int capacity) {
			lock (stackCache) {
				var type = typeof(T);
				List<object> lit;
				if (!stackCache.TryGetValue(type, out lit) || lit.Count == 0) {
					AddNewCount(2, type);
					var l = new Stack<T>(capacity);
					return l;
				}
				else {
					var v = lit[lit.Count - 1] as Stack<T>;
					lit.RemoveAt(lit.Count - 1);
					return v;
				}
			}
		}
		/// <summary>
		/// Same store rule as the list Free: clear, then push unless 500 are held.
		/// </summary>
		public static void Free<T>(this Stack<T> list) {
			lock (stackCache) {
				var type = typeof(T);
				List<object> l;
				if (!stackCache.TryGetValue(type, out l)) {
					l = new List<object>(5);
					stackCache.Add(type, l);
				}
				else {
					if (l.Count >= MAX_COUNT) return;
				}
				list.Clear();
				l.Add(list);
			}
		}

		/// <summary>
		/// Walks the tree depth-first in pre-order, yielding each node before its children, and
		/// pushes the children in reverse so the first child is popped next. Null children and a
		/// null child sequence are skipped. Example: root A with children B and C, where B has
		/// child D, yields A, B, D, C. The working stack is borrowed from the pool and freed after
		/// the loop ends.
		/// </summary>
		public static IEnumerable<T> SelfAndDescendants<T>(this T self, Func<T, IEnumerable<T>> getChildren) {
			var stack = CacheExtensions.GetStack<T>(5);
			stack.Push(self);
			while (stack.Count > 0) {
				var current = stack.Pop();
				yield return current;
				var children = getChildren(current);
				if (children != null) {
					foreach (var item in children.Reverse()) {
						if (item != null) {
							stack.Push(item);
						}
					}
				}
			}
			CacheExtensions.Free(stack);
		}

		private static Dictionary<Type, List<object>> hashsetCache = new Dictionary<Type, List<object>>();

		/// <summary>
		/// The parameterless, capacity and source overloads all share one pool per element type.
		/// </summary>
		public static HashSet<T> GetHashSet<T>() {
			lock (hashsetCache) {
				var type = typeof(T);
				List<object> lit;
				if (!hashsetCache.TryGetValue(type, out lit) || lit.Count == 0) {
					AddNewCount(3, type);
					var l = new HashSet<T>();
					return l;
				}
				else {
					var v = lit[lit.Count - 1] as HashSet<T>;
					lit.RemoveAt(lit.Count - 1);
					return v;
				}
			}
		}
		
		public static HashSet<T> GetHashSet<T>(int capacity) {
			lock (hashsetCache) {
				var type = typeof(T);
				List<object> lit;
				if (!hashsetCache.TryGetValue(type, out lit) || lit.Count == 0) {
					AddNewCount(3, type);
					var l = new HashSet<T>();
					l.SetCapacity(capacity);
					return l;
				}
				else {
					var v = lit[lit.Count - 1] as HashSet<T>;
					lit.RemoveAt(lit.Count - 1);
					return v;
				}
			}
		}

		/// <summary>
		/// A new set is built from source, while a reused set has source added to it through
		/// AddRange after coming out of the pool.
		/// </summary>
		public static HashSet<T> GetHashSet<T>(IEnumerable<T> source) {
			lock (hashsetCache) {
				var type = typeof(T);
				List<object> lit;
				if (!hashsetCache.TryGetValue(type, out lit) || lit.Count == 0) {
					AddNewCount(3, type);
					var l = new HashSet<T>(source);
					return l;
				}
				else {
					var v = lit[lit.Count - 1] as HashSet<T>;
					lit.RemoveAt(lit.Count - 1);
					v.AddRange(source);
					return v;
				}
			}
		}

		/// <summary>
		/// Clears the set and pushes it unless 500 are already stored for T.
		/// </summary>
		public static void Free<T>(this HashSet<T> list) {
			lock (hashsetCache) {
				var type = typeof(T);
				List<object> l;
				if (!hashsetCache.TryGetValue(type, out l)) {
					l = new List<object>(5);
					hashsetCache.Add(type, l);
				}
				else {
					if (l.Count >= MAX_COUNT) return;
				}
				list.Clear();
				l.Add(list);
			}
		}

		/// <summary>
		/// Same report as the sorted version, without the size keys, written to a separate file.
		/// </summary>
		public static void PrintStats() {
			string[] names = { "listCache", "dictCache", "stackCache", "hashsetCache" };
			var caches = new Dictionary<Type, List<object>>[] { listCache, dictCache, stackCache, hashsetCache };
			var sb = new System.Text.StringBuilder();
			for (int i = 0; i < names.Length; i++) {
				sb.AppendLine("Cache Type: " + names[i]);
				var cache = caches[i];
				foreach (var kvp in cache) {
					sb.AppendFormat("Capacity: {0}, New'ed: {1}, Type: {2}",
						kvp.Value.Capacity.ToString().PadLeft(7),
						newCounts[i][kvp.Key].ToString().PadLeft(7), 
						kvp.Key.PrettyTypeName()
					);
					sb.AppendLine();
				}
				sb.AppendLine("----------------------------------------");
			}
			var text = sb.ToString();
			System.IO.File.WriteAllText("../../CACHE_EXTS.txt", text);
		}

	}

	/// <summary>
	/// Entries in use occupy the slots below freePointer, and the slots from freePointer upward
	/// keep entries that are waiting for reuse in place rather than removing them.
	/// </summary>
	public class FreeStore
	{
		private IFreeStoreEntry[] store;
		private readonly int hardLimit;
		/// <summary>
		/// Index of the first free slot, which also equals the number of entries in use.
		/// </summary>
		private int freePointer;


		public FreeStore(int initialCapacity, int hardLimit) {
			this.store = new IFreeStoreEntry[initialCapacity];
			this.hardLimit = hardLimit;
		}

		/// <summary>
		/// Returns null when hardLimit entries are in use or when the next slot has never held an
		/// entry; OnNew then fills that same slot. Otherwise the slot's entry is reused and
		/// freePointer advances. Example: after OnNew(a), OnNew(b) and FreeAll, freePointer is 0,
		/// so Get returns a, then b, then null.
		/// </summary>
		public IFreeStoreEntry Get() {
			if (this.freePointer >= this.hardLimit) return null;

			GrowIfNeeded();
			var item = this.store[this.freePointer];
			if(item != null) this.freePointer++;

			return item;
		}

		/// <summary>
		/// Grows first so the write at freePointer is in range, then counts the new entry as in
		/// use.
		/// </summary>
		public void OnNew(IFreeStoreEntry item) {
			GrowIfNeeded();
			this.store[this.freePointer] = item;
			this.freePointer++;
		}

		/// <summary>
		/// Clears every in-use entry and resets freePointer, leaving the entries in their slots so
		/// Get can hand them out again.
		/// </summary>
		public void FreeAll(Dictionary<Type, FreeStore> stage) {
			for (int i = 0; i < this.freePointer; i++) {
				this.store[i].Clear();
			}
			this.freePointer = 0;
		}

		/// <summary>
		/// After a linear search by reference, swaps the item with the last in-use entry and
		/// shrinks the in-use range by one. Example: in use [a, b, c], freeing a leaves [c, b] in
		/// use with a at slot 2. Throws when nothing is in use or when the item is not among the
		/// in-use entries.
		/// </summary>
		public void ManualFree(IFreeStoreEntry item) {
			if (this.freePointer == 0) throw new Exception("Couldn't have been freed from this stage");
			for (int i = 0; i < this.freePointer; i++) {
				if (this.store[i] == item) {
					this.freePointer--;
					this.store[i] = this.store[this.freePointer];
					this.store[this.freePointer] = item;
					item.Clear();
					return;
				}
			}
			throw new Exception("Item not found");
		}

		/// <summary>
		/// Doubles the array once freePointer reaches its length, for example from 4 to 8.
		/// Array.Resize copies the existing slots, so stored entries survive the growth.
		/// </summary>
		private void GrowIfNeeded() {
			if (this.freePointer >= this.store.Length) {
				Array.Resize(ref this.store, this.store.Length * 2);
            }
		}

		public int Capacity() {
			return this.store.Length;
		}

		/// <summary>
		/// Counts slots from the start up to the first null, so it includes stored free entries as
		/// well as those in use.
		/// </summary>
		public int SlowCount() {
			int ret = 0;
			for (int i = 0; i < this.store.Length; i++) {
				if (this.store[i] == null) break;
				ret++;
			}
			return ret;
		}

		/// <summary>
		/// Yields the slots below freePointer lazily, so changes to the store during enumeration
		/// show up in what it yields.
		/// </summary>
		public IEnumerable<IFreeStoreEntry> GetInstancesInUse() {
			for (int i = 0; i < this.freePointer; i++) {
				yield return this.store[i];
			}
		}
	}
}
