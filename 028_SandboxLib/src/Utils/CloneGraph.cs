using System;
using System.Collections.Generic;
using System.Linq;

namespace SandboxLib.Utils
{
    /// <summary>
    /// Maps each source to a single clone, so repeated requests for the same source return the same
    /// clone.
    /// </summary>
    public class CloneGraph<T>
    {
        public Func<T, T> CloneFunc;

        /// <remarks>
        /// Only set this to 'true' if your clone function adds the clone to the graph itself. If the clone function
        /// does not do that and it is enabled, you will have multiple uses of the same clone.
        /// </remarks>
        public bool cloneMethodAddsItself;

        public readonly Dictionary<T, T> SourceCloneList = new Dictionary<T, T>();

        /// <remarks>
        /// Only set cloneMethodAddsItself to 'true' if your clone function adds the clone to the graph itself. If the clone function
        /// does not do that and it is enabled, you will have multiple uses of the same clone.
        /// </remarks>
        public CloneGraph(Func<T, T> cloneCreateFunc, bool cloneMethodAddsItself = false)
        {
            CloneFunc = cloneCreateFunc;
            this.cloneMethodAddsItself = cloneMethodAddsItself;
        }

        public T GetOrCreateClone(T source)
        {
            bool dummyBool;
            return GetOrCreateClone(source, out dummyBool);
        }

        public T GetOrCreateClone(T source, out bool alreadyExisted)
        {
            T clone;

            if (SourceCloneList.TryGetValue(source, out clone))
            {
                alreadyExisted = true;
                return clone;
            }

            clone = CloneFunc(source);

            // If the clone function already registered the pair, adding it here again would make
            // Dictionary.Add throw on the duplicate key.
            if (!cloneMethodAddsItself)
            {
                SourceCloneList.Add(source, clone);
            }

            alreadyExisted = false;
            return clone;
        }

        public T GetClone(T source)
        {
            // Throws KeyNotFoundException when this source has no clone yet.
            return SourceCloneList[source];
        }

        public T GetSource(T clone)
        {
            // Linear search over the values; throws InvalidOperationException when no source maps
            // to this clone.
            return SourceCloneList.First((p) => p.Value.Equals(clone)).Key;
        }

        public void ManualAdd(T source, T clone)
        {
            // Throws if this source already has a clone registered.
            SourceCloneList.Add(source, clone);
        }
    }
}
