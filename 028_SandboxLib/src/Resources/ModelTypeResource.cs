using System;
using SandboxLib.Animation;

namespace SandboxLib.Resources
{
    /// <summary>
    /// A model type that is already loaded (built in code or read from its own file) rather than
    /// from the content; it travels with its model, so there is nothing to load again.
    /// </summary>
    [Serializable]
    public class ModelTypeResource : IModelTypeResource
    {
        public string ContentPath { get; private set; }

        public IModelType Model { get; private set; }

        public ModelTypeResource(string contentPath, IModelType model)
        {
            ContentPath = contentPath;
            Model = model;
        }

        public void GetOrLoad()
        {
        }
    }
}
