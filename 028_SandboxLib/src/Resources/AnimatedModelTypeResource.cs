/*
 * Wraps an animated model type behind a content path and shares loaded instances through the
 * ResourceManager cache, so each path is loaded once. The model field is not serialised, so after
 * deserialisation it stays null until GetOrLoad runs again.
 */
using Microsoft.Xna.Framework;
using SandboxLib.Animation;
using SandboxLib.Foundations;
using System;

namespace SandboxLib.Resources
{
    [Serializable]
    public class AnimatedModelTypeResource : IModelTypeResource, IResource
    {
        public string ContentPath { get; private set; }

        [NonSerialized]
        private IModelType type;
        public IModelType Model { get { return type; } private set { type = value; } }
        public AnimatedModelTypeResource(string path)
        {
            ContentPath = path;
            GetOrLoad();
        }

        /// <summary>
        /// Uses the given model as is, without looking it up in or adding it to the shared cache.
        /// </summary>
        public AnimatedModelTypeResource(string path, IModelType type)
        {
            ContentPath = path;
            Model = type;
        }

        public void GetOrLoad()
        {
            ResourceManager resManager = DI.Import<ResourceManager>();

            object resource;
            if (resManager.LoadedResources.TryGetValue(ContentPath, out resource))
            {
                // The cast assumes anything cached under this path is an IModelType; another kind
                // of object stored under the same path makes it throw.
                type = (IModelType)resource;
                return;
            }

            type = new AnimatedModelType(ContentPath);
            // A new model is loaded with unit scale before it goes into the cache.
            type.LoadContent(Vector3.One, null);

            resManager.LoadedResources.Add(ContentPath, type);
        }
    }
}
