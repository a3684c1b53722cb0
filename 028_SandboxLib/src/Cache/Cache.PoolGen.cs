/*
 * An entry that clears itself and appends its members to a caller-supplied list.
 */
using System.Collections.Generic;

namespace SandboxLib.Cache {
    public interface IFreeStoreEntry {
        void Clear();
        void GetGCMembers(List<IFreeStoreEntry> mut_members);
    }
}
