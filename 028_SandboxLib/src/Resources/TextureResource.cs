/*
 * Resolves textures by content path through the shared ResourceManager cache, loading from the
 * ContentManager on a miss. BlankTextureResource reuses the same caching but takes its texture
 * from the DI container. The texture field is not serialised, so GetOrLoad has to be called after
 * deserialisation.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Foundations;
using System;

namespace SandboxLib.Resources
{
    [Serializable]
    public class TextureResource : IResource
    {
        public string ContentPath { get; private set; }

        [NonSerialized]
        private Texture2D texture;//Ignore for serealisation.
        public Texture2D Texture { get { return texture; } protected set { texture = value; } }
        public TextureResource(string path)
        {
            ContentPath = path;
            GetOrLoad();
        }

        /// <summary>
        /// Wraps a texture that already exists; it is not put into the shared cache.
        /// </summary>
        public TextureResource(string path,Texture2D texture)
        {
            ContentPath = path;
            Texture = texture;
        }
        
        /// <summary>
        /// Virtual so a subclass can change where a missing texture comes from while keeping the
        /// cache lookup.
        /// </summary>
        public virtual void GetOrLoad()
        {
            ResourceManager resManager = DI.Import<ResourceManager>();

            object resource;
            if (resManager.LoadedResources.TryGetValue(ContentPath, out resource))
            {
                Texture = (Texture2D)resource;
                return;
            }

            Texture = DI.Import<ContentManager>().Load<Texture2D>(ContentPath);
            resManager.LoadedResources.Add(ContentPath, Texture);
        }
    }

    [Serializable]
    public class BlankTextureResource : TextureResource
    {
        /// <summary>
        /// The base constructor calls GetOrLoad, which dispatches to the override below, so the
        /// blank texture is never loaded from content.
        /// </summary>
        public BlankTextureResource() : base("##~Internal_Blank_Texture~##")
        {
        }
        public override void GetOrLoad()
        {
            ResourceManager resManager = DI.Import<ResourceManager>();

            object resource;
            if (resManager.LoadedResources.TryGetValue(ContentPath, out resource))
            {
                Texture = (Texture2D)resource;
                return;
            }

            // The fixed path is used only as the cache key; the texture itself comes from the DI
            // container.
            Texture = DI.Import<Textures.BlankTexture>();
            resManager.LoadedResources.Add(ContentPath, Texture);
        }
    }
}
