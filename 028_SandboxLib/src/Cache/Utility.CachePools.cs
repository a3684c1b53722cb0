/*
 * A record of pool counters, plus a first-in-first-out store of reusable objects whose Pop returns
 * null when empty.
 */
namespace SandboxLib.Cache {
    using System.Collections.Generic;

    public class CachePoolStats {
        public int Failed = 0;
        public int Reused = 0;
        public int Freed = 0;
        public int ThrownAway = 0;
    }


    public class CacheList<T> where T:class {
        Queue<T> queue;
        /// <summary>
        /// Tracks the queue size so that Pop can return null instead of Dequeue throwing on an
        /// empty queue.
        /// </summary>
        int count;

        public CacheList() {
            queue = new Queue<T>();
            count = 0;
        }


        public void Push(T obj) {
            queue.Enqueue(obj);
            count++;
        }

        public T Pop() {
            if (count == 0)
                return null;
            count--;
            return queue.Dequeue();
        }
    }
}
