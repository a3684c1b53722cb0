/*
 * A resource that also exposes an IModelType through its Model property.
 */
using SandboxLib.Animation;

namespace SandboxLib.Resources
{
    public interface IModelTypeResource : IResource
    {
        IModelType Model { get; }
    }
}
