namespace SandboxLib.Animation {
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Content;

    using SandboxLib.MathSpace;
    using SandboxLib.Physics;
    using SandboxLib.Render;
    using SandboxLib.Resources;

    using BEPUphysics;
    /// <summary>
    /// Interface that unifies both server & client model types.
    /// </summary>
    public interface IModelType {
        /// <summary>
        /// The resource path/content name that this model type loads from the filesystem
        /// </summary>
        string ContentPath { get; }

        /// <summary>
        /// The calculated world-space AABB of this model type in its resting state.
        /// </summary>
        BoundingBox AABB { get; }

        /// <summary>
        /// The ragdoll type used by instances of this model type
        /// </summary>
        RagdollType RagdollType { get; set; }

        /// <summary>
        /// Loads this type's model & animation content
        /// </summary>
        /// <param name="additionalScale">Re-scales the model by this amount</param>
        /// <param name="contentManager">Content manager to load content from, or the current if not specified</param>
        void LoadContent(Vector3 additionalScale, ContentManager contentManager = null);

        /// <summary>
        /// Draws the model meshes from this type to a renderer.
        /// </summary>
        /// <param name="renderer">Renderer to draw to</param>
        void DrawMeshes(IMessageRenderer renderer);

        /// <summary>
        /// Draws the model meshes from this type with a specified world matrix and skeleton pose to a renderer with a shader variant override.
        /// </summary>
        /// <param name="world">World transform to draw at</param>
        /// <param name="pose">Pose skeleton overriding animated bone positions</param>
        /// <param name="renderer"></param>
        /// <param name="variantOverride"></param>
        void Draw(WorldMatrix world, Matrix[] pose, IMessageRenderer renderer, ShaderVariants? variantOverride, bool withStates = true);

        /// <summary>
        /// Creates an instance of this model type with displacement world transform.
        /// </summary>
        /// <param name="world">World transform to draw at</param>
        /// <param name="physicsWorld">Optional physics world to add the instance to if using physics</param>
        /// <returns>A <c>ModelInstance</c> or <c>PhysicalModelInstance</c> instance</returns>
        IModelInstance GetInstance(WorldMatrix world, Space physicsWorld = null);

        /// <summary>
        /// Gets the world position of a bone in this type
        /// </summary>
        /// <param name="name">Bone name to retrive</param>
        /// <returns>A world position vector</returns>
        Vector3 GetBonePosition(string name);

        /// <summary>
        /// Gets the absolute transforms (not relative to each-other) of the bones in this type
        /// </summary>
        /// <returns>An array of matricies (bones by index)</returns>
        Matrix[] GetAbsoluteBoneTransforms();

        /// <summary>
        /// Gets the bone index of a named bone
        /// </summary>
        /// <param name="name">Bone name to lookup</param>
        int GetBoneIndex(string name);

        /// <summary>
        /// The result is typed as object, so callers must cast it to the collection type they
        /// expect.
        /// </summary>
        object GetAnimationsCollection();
    }
}
