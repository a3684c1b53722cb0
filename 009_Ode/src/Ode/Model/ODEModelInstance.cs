/*
 * Holds one placed copy of a model: its world matrix, an animation player, optional ragdolls, and
 * a pose array with one absolute matrix per flattened bone. Update advances the animation and
 * recomputes the pose. It then pushes the pose into the ragdoll or reads it back, depending on
 * isConscious. The pose is built in flattened order from each bone's rest local matrix, combined
 * with any animation transform. Drawing hands the world matrix and the pose to the model type.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using BEPUphysics;
using Microsoft.Xna.Framework;
using Ode.Animation;
using SandboxLib;
using SandboxLib.Animation;
using SandboxLib.Foundations;
using SandboxLib.MathSpace;
using SandboxLib.Physics;
using SandboxLib.Render;
using SandboxLib.Resources;
using SandboxLib.Utils;
using CodeModel.Blockly.Models;

namespace Ode.Model
{
	[Serializable]
	public class ODEModelInstance : IModelInstance, IDisposable
	{
		[XmlIgnore]
		public IModelTypeResource TypeResource
		{
			get;
			set;
		}
		public ODEModel OdeType
		{
			get => TypeResource.Model as ODEModel;
			// Setting replaces the whole resource with a new AnimatedModelTypeResource. The getter
			// yields null when the resource's model is not an ODEModel.
			set => TypeResource = new AnimatedModelTypeResource(null, value);
		}
		private Matrix _rotation;
		public Matrix rotation
		{
			get => this._rotation;
			set => this._rotation = value;
		}
		private WorldMatrix _world;
		public WorldMatrix world
		{
			get => this._world;
			set => this._world = value;
		}
		[XmlIgnore]
		public SandboxLib.Physics.Ragdoll ragdoll
		{
			get;
			protected set;
		}
		[XmlIgnore]
		public IRagdollTemplate Ragdoll2
		{
			get;
			set;
		}

		/// <summary>
		/// Unlike Ragdoll2, this property is not XmlIgnore'd. Assigning a non-null value that is
		/// not an IRagdollTemplate throws InvalidCastException.
		/// </summary>
		public object SerialisableRagdoll2
		{
			get => this.Ragdoll2;
			set => this.Ragdoll2 = (IRagdollTemplate)value;
		}

		public Matrix[] pose;
		public OdeAnimationPlayer ActiveAnim;

		public ODEModelInstance()
		{ }

		public ODEModelInstance(IModelTypeResource typeResource, WorldMatrix world, Space physicsWorld = null)
		{
			this.TypeResource = typeResource;
			this.world = world;
			this.ActiveAnim = new OdeAnimationPlayer();
			// TypeResource must already be set, because SetPose sizes the pose from OdeType's bone
			// list.
			this.SetPose();
			if(this.OdeType.RagdollType != null)
			{
				this.ragdoll = new SandboxLib.Physics.Ragdoll(this, this.OdeType.RagdollType, physicsWorld);
			}
		}

		public void Restore()
		{
			this.TypeResource.GetOrLoad();
			this.ActiveAnim?.Restore(this.OdeType.GetAnimationsCollection());
			this.ragdoll?.Restore(this.OdeType.RagdollType);
		}

		public void SetPose()
		{
			this.pose = new Matrix[this.OdeType.FlattenedBoneList.Count];
			this.PopulateAbsoluteTransforms();
		}

		public Sandbox.Animation.IAnimationPlayer PlayAnimation(string name, bool loop)
		{
			AnimationClip val;
			if(this.OdeType.Animations.TryGetValue(name, out val))
			{
				this.ActiveAnim.SetClip(val);
				return this.ActiveAnim;
			} else
			{
				this.ActiveAnim.SetClip(null);
				return null;
			}
		}

		public void Update(TimeSpan elapsed, bool isConscious)
		{
			// The animation advances only while conscious and not ended; otherwise the pose stays
			// as it was.
			if(isConscious)
			{
				if(this.ActiveAnim != null && !this.ActiveAnim.HasEnded)
				{
					this.ActiveAnim.Update(elapsed);
					this.PopulateAbsoluteTransforms();
				}
			}
			// Ragdoll2 takes precedence over ragdoll. A conscious instance calls the set-entities
			// or set-position path; an unconscious one reads bone positions back.
			if(this.Ragdoll2 != null)
			{
				if(isConscious)
				{
					this.Ragdoll2.SetEntitiesPositions(this);
				} else
				{
					this.Ragdoll2.SetBonesPositions(this);
				}
			} else if(this.ragdoll != null)
			{
				if(isConscious)
				{
					this.ragdoll.SetPosition(this.pose, world);
				} else
				{
					this.ragdoll.GetPosition(this.pose, world);
				}
			}
		}

		public void PopulateAbsoluteTransforms()
		{
			if(this.OdeType.FlattenedBoneList.Count == 0)
			{
				return;
			}
			// Bone 0 keeps its local matrix. Each later bone with a parent computes local * parent
			// absolute, so the parent must come earlier in the flattened list.
			this.GetCurrentBoneLocalTransform(this.OdeType.FlattenedBoneList[0], out var local);

			this.pose[0] = local.value;
			for(int i = 1; i < this.OdeType.FlattenedBoneList.Count; i++)
			{
				BoneLocalMatrix local1;
				GetCurrentBoneLocalTransform(OdeType.FlattenedBoneList[i], out local1);
				if(this.OdeType.FlattenedBoneList[i].ParentFlattenIndex != -1)
				{
					var parentMx = this.pose[this.OdeType.FlattenedBoneList[i].ParentFlattenIndex];
					this.pose[i] = local1.value * parentMx;
				} else
				{
					this.pose[i] = local1.value;
				}
			}
		}

		public void GetCurrentBoneLocalTransform(ODEBone bone, out BoneLocalMatrix local)
		{
			// With an animation transform, the result is mx combined with the rest local matrix
			// through MulBy. Without one, it is the rest matrix alone.
			if(this.ActiveAnim != null && this.ActiveAnim.GetAnimationTransform(bone, out var mx))
			{
				var orig = bone.LocalWorld;
				//has animation transform, merge it into the local
				local = new BoneLocalMatrix(mx);
				local.MulBy(ref orig);
			} else
			{
				local = bone.LocalWorld;
			}
		}

		public Matrix[] GetPose()
		{
			return this.pose;
		}

		public void RecreateRagdoll()
		{
			this.ragdoll?.RemoveFromPhysicsWorld();
			// Reuses the old ragdoll's physics space when there is one, otherwise imports a Space.
			// The old ragdoll is removed from its world first.
			var world = this.ragdoll == null ? DI.Import<Space>() :
				this.ragdoll.JWorld;
			this.ragdoll = new SandboxLib.Physics.Ragdoll(this, this.OdeType.RagdollType, world);
		}

		public void Draw(IMessageRenderer renderer, SandboxLib.Render.ShaderVariants? variantOverride = null, bool withStates = true)
		{
			this.OdeType.Draw(this.world, this.pose, renderer, variantOverride, withStates);
		}

		public BoundingBox CreateWorldBoundingBox()
		{
			if(OdeType.Meshes.Count == 0)
			{
				return new BoundingBox();
			}

			// Min and max start at the float extremes and close in on the world-space vertex
			// positions.
			Vector3 min = new Vector3(float.MaxValue);
			Vector3 max = new Vector3(float.MinValue);


			foreach(var mesh in OdeType.Meshes)
			{
				foreach(var vertex in mesh.vertices)
				{
					var vertexWorldPos = Vector3.Transform(vertex.Position, this._world.value);
					min = Vector3.Min(min, vertexWorldPos);
					max = Vector3.Max(max, vertexWorldPos);
				}
			}

			return new BoundingBox(min, max);
		}

		public static ODEModelInstance LoadXml(string filepath)
		{
			return XmlFile.Load<ODEModelInstance>(filepath);
		}

		public void Dispose()
		{
			// Disposing the instance also disposes its OdeType model.
			this.OdeType.Dispose();
		}
	}
}
