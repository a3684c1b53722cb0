/*
 * Contracts for owners that register and free member objects, and for poolable objects marked by
 * IsFree.
 */
using System;

namespace SandboxLib.Cache {
    public interface IGCFreeOwner : IDisposable {
        void AddMember(IGCFreeMember member);
        void FreeMembers();

        void FreeMember(IGCFreeMember member);
    }


    public interface IGCFreeMember {
        IGCFreeOwner Owner { get; set; }
        void Clear();
        void Free();
    }

    public interface IPoolable {
        bool IsFree {get;set;}
        void Clear();
        void Free();
    }
}
