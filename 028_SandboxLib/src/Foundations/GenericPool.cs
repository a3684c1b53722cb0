/*
 * Pools IPoolable items for reuse. Free clears an item and stores it while the pool holds fewer
 * than MaxCount, and Get hands one back, or default(T) when the pool is empty. The IsFree flag
 * marks stored items, so freeing an item that is already stored does nothing. GenericSortedPool
 * keeps items ordered by a capacity the caller supplies, so Get returns the closest fit.
 */
using System.Collections.Generic;
using SandboxLib.Cache;

namespace SandboxLib.Foundations
{
	public class PoolStats
	{

	}

	public class GenericPool<T>
		where T : IPoolable
	{
		public readonly int MaxCount;
		private readonly List<T> items;

		public GenericPool(int initialandMaxCount) {
			this.MaxCount = initialandMaxCount;
		    this.items = new List<T>(initialandMaxCount);
		}

		public GenericPool(int initialCount, int maxCount) {
			this.MaxCount = maxCount;
			this.items = new List<T>(initialCount);
		}

		public T Get() {
			lock (this) {
				if (this.items.Count > 0) {
					var index = this.items.Count - 1;
					var item = this.items[index];
					this.items.RemoveAt(index);
				    item.IsFree = false;
					return item;
				}
				else {
					return default(T);
				}
			}
		}

		public void Free(T item) {
			lock (this) {
				// An item left out because the pool was full keeps IsFree false, so freeing it
				// again clears it again.
				if (item.IsFree) return;
				item.Clear();

				if (this.items.Count < this.MaxCount) {
				    item.IsFree = true;
                    this.items.Add(item);
				}
			}
		}
	}

	public class GenericSortedPool<T>
		where T : IPoolable
	{
		public readonly int MaxCount;
		private readonly List<int> capacities;
		private readonly List<T> items;

		public GenericSortedPool(int initialandMaxCount)
		{
			this.MaxCount = initialandMaxCount;
			this.capacities = new List<int>(initialandMaxCount);
		    this.items = new List<T>(initialandMaxCount);
		}

		public GenericSortedPool(int initialCount, int maxCount) {
			this.MaxCount = maxCount;
			this.capacities = new List<int>(initialCount);
			this.items = new List<T>(initialCount);
		}

		public T Get(int capacity) {
			lock (this) {
				if (this.items.Count > 0) {
					// Picks an exact match or the next larger capacity, and otherwise the largest
					// stored one. Example: capacities [4, 16] and a request for 10 return the 16
					// item.
					var index = this.capacities.BinarySearch(capacity);
					if(index < 0) {
						index = ~index;
						if (index >= this.items.Count) index = this.items.Count - 1;
					}
					var item = this.items[index];
					this.capacities.RemoveAt(index);
					this.items.RemoveAt(index);
                item.IsFree = false;
					return item;
				}
				else {
					return default(T);
				}
			}
		}

		public void Free(T item, int capacity) {
			lock (this) {
				if (item.IsFree) return;
				item.Clear();

				if (this.items.Count < this.MaxCount) {
                    item.IsFree = true;
                    var index = this.capacities.BinarySearch(capacity);
					if(index < 0) {
						index = ~index;
					}
					this.capacities.Insert(index, capacity);
					this.items.Insert(index, item);

				}
			}
		}
	}
}
