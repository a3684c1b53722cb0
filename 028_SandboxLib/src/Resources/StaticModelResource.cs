/*
 * Loads a static model from its content path through the ContentManager and shares it through the
 * ResourceManager cache, so repeated resources for one path reuse one Model. The constructor loads
 * at once; GetOrLoad can be called again to restore the model after deserialisation.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Foundations;
using System;

namespace SandboxLib.Resources
{
    [Serializable]
    public class StaticModelResource : IResource
    {
        public string ContentPath { get; private set; }

        [NonSerialized]
        private Model model;//Ignore for serealisation.
        public Model Model { get { return model; } private set { model = value; } }
        public StaticModelResource(string path)
        {
            ContentPath = path;
            GetOrLoad();
        }

        public void GetOrLoad()
        {
            ResourceManager resManager = DI.Import<ResourceManager>();

            object resource;
            if (resManager.LoadedResources.TryGetValue(ContentPath, out resource))
            {
                // A cache entry of another type under this path makes the cast throw.
                model = (Model)resource;
                return;
            }

            model = DI.Import<ContentManager>().Load<Model>(ContentPath);
            // Add throws if the key exists; the lookup above keeps that from happening for one
            // path.
            resManager.LoadedResources.Add(ContentPath, model);
        }
    }
}
