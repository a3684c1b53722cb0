namespace SandboxLib.Animation {
    using System;
    using System.Linq;
    using Sandbox.Utilities;
    using Microsoft.Xna.Framework;
    using BEPUphysics;
    using SandboxLib.MathSpace;
    using SandboxLib.Render;
    using SandboxLib.Physics;
    using SandboxLib.Resources;

    /// <summary>
    /// Interface that unifies both server & client model instances
    /// </summary>
    public interface IModelInstance {
        /// <summary>
        /// The model type that this instance is of
        /// </summary>
        IModelTypeResource TypeResource { get; }

        /// <summary>
        /// The last known world transformation of this instance
        /// </summary>
        WorldMatrix world { get; set; }

        /// <summary>
        /// The ragdoll attached to this model instance, if it has been activated
        /// </summary>
        Ragdoll ragdoll { get; }

        /// <summary>
        /// The last known rotation of the instance, excluding non-rotational components of the world matrix
        /// </summary>
        Matrix rotation { get; set; }

        /// <summary>
        /// Resets the transformation of <c>world</c> to that it was at creation. Removes the Ragdoll if to be destroyed is set.
        /// </summary>
        void Restore();

        /// <summary>
        /// Update's the skeleton pose used by the instance if a ragdoll type instance.
        /// </summary>
        /// <param name="elapsed">Time since the last call to <c>Update</c></param>
        /// <param name="isConscious">If a ragdoll instance, if it should be conscious and active</param>
        void Update(TimeSpan elapsed, bool isConscious);

        /// <summary>
        /// Draws this model instance to a renderer with an optional fixed shader variant.
        /// </summary>
        /// <param name="renderer">Renderer to draw to</param>
        /// <param name="variantOverride">Optional shader variant override to use</param>
        void Draw(IMessageRenderer renderer, ShaderVariants? variantOverride = null, bool withStates = true);

        /// <summary>
        /// Plays an animation on this instance
        /// </summary>
        /// <param name="name">Animation name or path to play</param>
        /// <param name="loop">If the animation should loop</param>
        /// <returns>An @Sandbox.Animation.AnimationPlayer instance that provides information on current playback if playing on another thread.</returns>
        Sandbox.Animation.IAnimationPlayer PlayAnimation(string name, Boolean loop);


        /// <summary>
        /// Gets a representative skeleton pose from the instance.
        /// </summary>
        Matrix[] GetPose();
    }
}
