/*
 * Drives one instance of an animated model: it holds the model type resource, a world matrix and
 * an array of absolute bone transforms (the pose), plus an optional ragdoll. PlayAnimation starts
 * a player, either as the current one or as a blend target. Each Update first moves the blend
 * toward that target, then advances the current player and rebuilds the pose from both players and
 * the blend factor. Last, the pose is either pushed onto the ragdoll bodies or read back from
 * them. After deserialisation, Restore must run to reload the resource and rebind the players and
 * the ragdoll type.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Sandbox.Animation;
using SandboxLib.Physics;
using SandboxLib.Render;
using SandboxLib.Resources;
using SandboxLib.MathSpace;

namespace SandboxLib.Animation
{
	/// <summary>
	/// Represents an instance of an animated model, eg, "a cube".
	/// </summary>
	[Serializable]
	public class AnimatedModelInstance : IModelInstance
	{
		public IModelTypeResource TypeResource { get; private set; }

		public AnimatedModelType modelType { get { return this.TypeResource.Model as AnimatedModelType; } }

		private WorldMatrix _world;

		public WorldMatrix world
		{
			get { return this._world; }
			set { this._world = value; }
		}

		// stepping from one skeletal animation to another for visual effect
		public AnimationPlayer currentAnimation;
		public AnimationPlayer currentBlendAnimationPlayer;
		private float BlendFactor;

		public Matrix[] pose;

		public Ragdoll ragdoll { get; set; }

		// rotation of head
		private Matrix _rotation;

		public Matrix rotation
		{
			get { return this._rotation; }
			set { this._rotation = value; }
		}

		/// <summary>
		/// Standard: Instantiate animated model instance
		/// </summary>
		/// <param name="typeResource"></param>
		public AnimatedModelInstance(IModelTypeResource typeResource)
		{
			this.TypeResource = typeResource;
			this.world = WorldMatrix.Identity;
			// The pose holds one absolute transform per model bone, and UpdateWorldTransforms
			// keeps that length in step.
			this.pose = new Matrix[this.modelType.model.Bones.Count];
		}

		public AnimatedModelInstance(IModelTypeResource typeResource, WorldMatrix baseWorld)
			: this(typeResource)
		{
			this.world = baseWorld;
			// The pose is computed before the ragdoll is built because the Ragdoll constructor
			// places its bodies from GetPose() and world.
			this.UpdateWorldTransforms();

			if (this.modelType.RagdollType != null)
			{
				// gameworlds constructor to iterate through all components and build physics info from existing data
				this.ragdoll = new Ragdoll(this, modelType.RagdollType);
			}
		}

		public void Restore()
		{
			this.TypeResource.GetOrLoad();
			this.currentAnimation?.Restore(this.TypeResource.Model.GetAnimationsCollection());
			this.currentBlendAnimationPlayer?.Restore(this.TypeResource.Model.GetAnimationsCollection());
			this.ragdoll?.Restore(this.TypeResource.Model.RagdollType);
		}

		public IAnimationPlayer PlayAnimation(string name, bool loop)
		{
			AnimationInfo value;
			// Clip keys carry an "Armature|" prefix, so "walk" looks up "Armature|walk"; an
			// unknown name returns null and leaves both players unchanged.
			if (this.modelType.animations.TryGetValue("Armature|" + name, out value))
			{
				// turns out infinite looping just loops until it decides to end and restart.
				var loopSettings = new AnimationPlayer(value);
				loopSettings.IsLooping = loop;
				loopSettings.SpeedFactor = 2.0;

				// With no current player, or a player whose source name equals the given name, the
				// new player replaces it directly; otherwise it becomes the blend target, starting
				// from factor 0.
				if (this.currentAnimation == null || this.currentAnimation.AnimationSource.Name == name) // it is the first animation.
				{
					this.currentAnimation = loopSettings;
				}
				else
				{
					this.currentBlendAnimationPlayer = loopSettings;
					this.BlendFactor = 0;
				}
				return loopSettings;
			}
			return null;
		}

		public void Update(TimeSpan elapsed, bool moveRagdoll = true)
		{
			#region Blending

			// world update
			if (this.currentBlendAnimationPlayer != null)
			{
				// The factor rises by 2 per second, so a blend completes in 0.5 s, for example
				// after 32 frames of 16 ms.
				this.BlendFactor += (float)elapsed.TotalSeconds * 2f;
				if (this.BlendFactor >= 1)
				{
					this.currentAnimation = this.currentBlendAnimationPlayer;
					this.currentBlendAnimationPlayer = null;
					this.BlendFactor = 0;
				}
			}

			#endregion

			#region Animation

			if (this.currentAnimation != null)
			{
				this.currentAnimation.Update(elapsed.Ticks);
				// A finished clip with no pending blend falls back to a looping "idle", which
				// normally enters the blend slot through PlayAnimation.
				if (this.currentAnimation.HasEnded && this.currentBlendAnimationPlayer == null)
				{
					this.PlayAnimation("idle", true);
				}
			}

			// for simple drawing
			this.UpdateWorldTransforms();

			if (this.ragdoll != null)
			{
				// True makes the animation drive the physics bodies; false lets the bodies
				// overwrite the pose entries of bones that have a target.
				if (moveRagdoll)
				{
					this.ragdoll.SetPosition(this.pose, this.world);
				}
				else
				{
					this.ragdoll.GetPosition(this.pose, this.world);
				}
			}

			#endregion
		}

		public void UpdateWorldTransforms()
		{
			if (this.pose.Length != this.modelType.model.Bones.Count)
			{
				this.pose = new Matrix[this.modelType.model.Bones.Count];
			}

			this.modelType.BonePoses.CopyAbsoluteTransformsTo(this.pose, this.currentAnimation, this.currentBlendAnimationPlayer, this.BlendFactor);
		}

		public void Draw(IMessageRenderer renderer, ShaderVariants? variantOverride = null, bool withStates = true)
		{
			modelType.Draw(this.world, this.pose, renderer, variantOverride);
		}

		public void SimpleDraw(IMessageRenderer renderer)
		{
			// render model to screen in world space.
			modelType.DrawMeshes(renderer);
		}

		public List<int> GetSkeletonHierarchy()
		{
			var rtn = new List<int>();

			for (var i = 0; i < modelType.BonePoses.Count; i++)
			{
				rtn.Add(modelType.BonePoses[i].Parent == null
					? -1
					: modelType.BonePoses[i].Parent.Index);
			}
			return rtn;
		}

		/// <summary>
		/// The live array is returned, so Ragdoll.GetPosition writing into it changes this
		/// instance's pose.
		/// </summary>
		public Matrix[] GetPose()
		{
			return this.pose;
		}
	}
}
