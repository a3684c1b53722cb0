/*
 * Contract for content named by ContentPath and fetched through GetOrLoad.
 */
namespace SandboxLib.Resources
{
    public interface IResource
    {
        string ContentPath { get; }
        void GetOrLoad();
    }
}
