/*
 * Holds the shared cache from content path to loaded object that the resource classes read and
 * fill.
 */
using System.Collections.Generic;

namespace SandboxLib.Resources
{
    public class ResourceManager
    {
        public Dictionary<string, object> LoadedResources;

        public ResourceManager()
        {
            LoadedResources = new Dictionary<string, object>();
        }
    }
}
