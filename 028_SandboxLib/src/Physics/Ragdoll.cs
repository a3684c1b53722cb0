/*
 * Builds and drives a BEPU physics ragdoll for one model instance: one box entity per rigid-body
 * description, plus ball-socket, swing and twist constraints for each joint, all added to a shared
 * Space. SetPosition maps absolute bone transforms onto body world transforms through the
 * per-target offsets that RagdollType precomputes, and GetPosition applies the inverse chain to
 * write bone transforms back from the bodies. Serialisation stores only the activity flag and each
 * body's position and orientation. The ragdoll type is not serialised, so Restore has to supply it
 * again. RemoveFromPhysicsWorld takes the bodies and joints back out of the Space.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using SandboxLib.Animation;
using System.Runtime.Serialization;
using BEPUphysics;
using BEPUphysics.Constraints.TwoEntity.JointLimits;
using BEPUphysics.Constraints.TwoEntity.Joints;
using BEPUphysics.Entities;
using BEPUphysics.Entities.Prefabs;
using BEPUphysicsDrawer.Lines;
using BEPUphysicsDrawer.Models;
using BEPUutilities;
using Microsoft.Xna.Framework.Graphics;
using Sandbox.Animation.Ragdoll;
using Sandbox.Utilities;
using Sandbox.Visualisation;
using SandboxLib.MathSpace;
using SandboxLib.Render;
using SandboxLib.Resources;
using SandboxLib.Foundations;
using Vector3 = Microsoft.Xna.Framework.Vector3;
using Matrix = Microsoft.Xna.Framework.Matrix;
using MathHelper = Microsoft.Xna.Framework.MathHelper;

namespace SandboxLib.Physics
{
	/// <summary>
	/// Wraps up the creation and manipulation of the Ragdoll physics object.
	/// </summary>
	[Serializable]
	public class Ragdoll : ISerializable
	{
		// the jiggleworld of the ENTIRE GAME.
		public readonly Space JWorld;

		/// <summary>
		/// Marked NonSerialized, so after deserialisation this stays null until Restore sets it.
		/// </summary>
		[NonSerialized]
		public RagdollType RagdollType;

		public IModelInstance ModelInstance;

		private bool isActive;
		public bool IsActive
		{
			get { return this.isActive; }
			private set { this.isActive = value; }
		}
		
		public Entity[] rigidBodies;
		public Entity[] rigidBodyJointDebugVisuals;
		public List<Joint> joints;

		/// <summary>
		/// Bytes reserved per rigid body when serialising.
		/// </summary>
		public const int SerialisationSizeInBytes = 76;

		#region Drawing

		public ModelDrawer ModelDrawer;
		public LineDrawer ConstraintDrawer;

		#endregion

		#region AI

		private WorldMatrix lastWorld;

		#endregion

		[NonSerialized]
		public static IMessageRenderer VisRenderer;

		public Ragdoll(IModelInstance modelInstance, RagdollType ragdollType)
			: this(modelInstance, ragdollType, null)
		{
		}

		public Ragdoll(IModelInstance modelInstance, RagdollType ragdollType, Space depJWorld)
		{
			// Falls back to the Space registered with DI when no space is passed in.
			this.JWorld = depJWorld ?? DI.Import<Space>();
			this.ModelInstance = modelInstance;
			this.RagdollType = ragdollType;
			this.BuildRagdoll();
		}

		/// <summary>
		/// Custom deserialisation constructor.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public Ragdoll(SerializationInfo info, StreamingContext context)
		{
			this.JWorld = DI.Import<Space>();

			this.isActive = info.GetBoolean("isActive");

			// setup ragdoll rigidbodies
			var binreadRD = (byte[]) info.GetValue("rigidBodies", typeof (object));
			var brRD = new BinaryReader(new MemoryStream(binreadRD));
			var rdc = binreadRD.Length/Ragdoll.SerialisationSizeInBytes;
			this.rigidBodies = new Entity[rdc];
			for (var i = 0; i < rdc; i++)
			{
				var newbody = this.AddRigidBody(i);
				newbody.Position = brRD.ReadVector3();
				newbody.Orientation = brRD.ReadQuaternion();
			}
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("isActive", this.isActive);

			// ragdoll rigidbodies
			var nbufRD = new byte[Ragdoll.SerialisationSizeInBytes*this.rigidBodies.Length];
			// The buffer has a fixed size, so any bytes a body does not use stay zero.
			var nbwRD = new BinaryWriter(new MemoryStream(nbufRD));
			foreach (var rb in this.rigidBodies)
			{
				nbwRD.Write(rb.Position);
				nbwRD.Write(rb.Orientation);
			}
			info.AddValue("rigidBodies", nbufRD);
		}

		public void Restore(RagdollType ragdollType)
		{
			this.RagdollType = ragdollType;
		}

		#region Build Ragdoll

		public void BuildRagdoll()
		{
			Sandbox.Visualisation.Global.H.Info("BuildRagdoll", Color.Red);
			var gd = DI.Import<GraphicsDevice>();
			this.ModelDrawer = new InstancedModelDrawer(gd, DI.Import<IServiceProvider>());
			this.ConstraintDrawer = new LineDrawer(gd);

			// create Entities.ModelDrawer jiggle entities and add them to array
			this.rigidBodies = new Entity[RagdollType.rigidbodyDefaultWorlds.Length];
			for (var i = 0; i < this.rigidBodies.Length; i++)
			{
				var rigidBodyEntity = this.AddRigidBody(i);
				this.ModelDrawer.Add(rigidBodyEntity);
			}

			// The bodies are posed from the model before the joints are created, so the joint axis
			// fallback below reads their placed positions.
			this.SetPosition(this.ModelInstance.GetPose(),this.ModelInstance.world);

			var modelScale = this.ModelInstance.world.value.ToTransform().NormScale();

			// apply joint constraints
			this.joints = new List<Joint>();
			// Each joint looks up its parent and child descriptions by name. If either is missing,
			// the method returns at once, so later joints and the constraint drawer setup are
			// skipped.
			for (var i = 0; i < RagdollType.rigidbodyJointDefaultWorlds.Length; i++)
			{
				var parentRB = this.RagdollType.Info.RigidBodies.FirstOrDefault(
					rb => rb.Name == this.RagdollType.Info.RigidBodyJoints[i].ParentRigidBodyName);
				if (parentRB == null)
				{
					return;
				}

				var childRB = this.RagdollType.Info.RigidBodies.FirstOrDefault(
					rb => rb.Name == this.RagdollType.Info.RigidBodyJoints[i].ChildRigidBodyName);
				if (childRB == null)
				{
					return;
				}

				// Positions in Info.RigidBodies match the rigidBodies array because
				// AddRigidBody(i) fills slot i from description i.
				var parentRBE = this.rigidBodies[this.RagdollType.Info.RigidBodies.IndexOf(parentRB)];
				var childRBE = this.rigidBodies[this.RagdollType.Info.RigidBodies.IndexOf(childRB)];

				// VIS ball socket joint
				var bsjAnchorWorld = this.RagdollType.rigidbodyJointDefaultWorlds[i];
				var bsj =
					new BallSocketJoint(parentRBE, childRBE, bsjAnchorWorld);
				this.JWorld.Add(bsj);
				this.joints.Add(bsj);

				// The axis runs from the parent bone head to the child bone head; if that is zero
				// or NaN, for example when the heads coincide, it uses the direction between the
				// body centres.
				var axisA = Vector3Ext.DirFromTo(parentRB.BoneHead, childRB.BoneHead);
				if (axisA.IsZeroOrNaN())
				{
					axisA = Vector3Ext.DirFromTo(parentRBE.Position, childRBE.Position);
				}
				if (!axisA.IsZeroOrNaN())
				{
					// VIS ellipse swing limit 180 on initial anchor
					var esl = new EllipseSwingLimit(parentRBE, childRBE, axisA, MathHelper.ToRadians(180*0.01f),
						MathHelper.ToRadians(180*0.01f));
					this.JWorld.Add(esl);
					this.joints.Add(esl);

					// VIS twist limit
					var tl = new TwistLimit(parentRBE, childRBE, axisA, axisA, 0, 0);
					this.JWorld.Add(tl);
					this.joints.Add(tl);
				}

				var axisB = Vector3Ext.DirFromTo(parentRB.BoneHead, parentRB.BoneTail);
				if (!axisB.IsZeroOrNaN())
				{
					var tl = new TwistLimit(parentRBE, childRBE, axisB, axisB, 0, 0);
					this.JWorld.Add(tl);
					this.joints.Add(tl);
				}

				var axisC = Vector3Ext.DirFromTo(childRB.BoneHead, childRB.BoneTail);
				if (!axisC.IsZeroOrNaN())
				{
					var tl = new TwistLimit(parentRBE, childRBE, axisC, axisC, 0, 0);
					this.JWorld.Add(tl);
					this.joints.Add(tl);
				}

				// Debug visualisation of joints
				var box = new Box(bsjAnchorWorld, 10f, 10f, 10f);
				this.ModelDrawer.Add(box); // test visualisation only
			}

			foreach (var joint in this.joints)
			{
		        this.ConstraintDrawer.Add(joint);
			}
		}

		private Entity AddRigidBody(int i)
		{
			var rbInfo = this.RagdollType.Info.RigidBodies[i];
			if (rbInfo is RigidBodyBoxInfo)
			{
				var rbb = rbInfo as RigidBodyBoxInfo;
				// The box is built from depth/2, height and width/2, with mass equal to the volume
				// over 100, capped at 15; 10×20×30 gives 60, which is capped to 15. Descriptions
				// that are not boxes throw.
				var myb = new Box(this.RagdollType.rigidbodyDefaultWorlds[i].Translation, rbb.Depth/2, rbb.Height, rbb.Width/2, Math.Min(rbb.Height*rbb.Width*rbb.Depth/100f, 15));
				myb.Tag = "Ragdoll_" + this.RagdollType.Info.RigidBodies[i].Name;
				this.JWorld.Add(myb);
				this.rigidBodies[i] = myb;
				return myb;
			}
			throw new NotImplementedException();
		}

		/// <summary>
		/// For each bone target, the scaled bone transform is taken through BoneToBoneTargetOffset
		/// and then BoneTargetToRigidBodyOffset and the model's normalised scale, and the result
		/// becomes the body's world transform.
		/// </summary>
		public void SetPosition(Matrix[] absBoneTransforms, WorldMatrix modelWorld)
		{
			var modelScale = modelWorld.value.ToTransform().NormScale();

			for (int i = 0; i < this.RagdollType.boneTargetTransforms.Length; i++)
			{
				var boneTargetTransform = this.RagdollType.boneTargetTransforms[i];
				var body = this.rigidBodies[this.RagdollType.boneTargetTransforms[i].RigidBodyIndex];

				var flat = absBoneTransforms[boneTargetTransform.BoneFlattenIndex] *
				                 Matrix.CreateScale(modelWorld.value.GetScale());

				var k = boneTargetTransform.BoneToBoneTargetOffset.Clone()
						.Concat(ref flat);

				var r = boneTargetTransform.BoneTargetToRigidBodyOffset.Clone()
					.Concat(k)
					.CloneEnd().Concat(modelScale);

				// overwrite is the actual body position to set
				Matrix overwrite;
				r.Final(out overwrite).End();
				body.WorldTransform = overwrite;
				// Every call replaces the "Ragdoll_" name tag set in AddRigidBody with a random
				// colour.
				body.Tag = RandomExt.NextColour(Atom.RNG);
				k.End();
			}

			this.lastWorld = modelWorld;
		}

		/// <summary>
		/// Updates the absolute Transforms using current physics world ragdoll collider dispositions
		/// </summary>
		/// <param name="absBoneTransforms"></param>
		/// <param name="modelWorld"></param>
		public void GetPosition(Matrix[] absBoneTransforms, WorldMatrix modelWorld)
		{
			for (var i = 0; i < this.RagdollType.boneTargetTransforms.Length; i++)
			{
				var boneTargetTransform = this.RagdollType.boneTargetTransforms[i];
				var rigidBodyTransform = MatrixExt.ToTransform(this.rigidBodies[this.RagdollType.boneTargetTransforms[i].RigidBodyIndex].WorldTransform)
				                         	.Concat(modelWorld.value.ToTransform().ToInverse());

				var t = boneTargetTransform.RigidBodyToBoneTargetOffset.Clone()
					.Concat(rigidBodyTransform);

				var y = boneTargetTransform.BoneTargetToBoneOffset.Clone()
					.Concat(t);

				absBoneTransforms[boneTargetTransform.BoneFlattenIndex] = y.Final();
			}
		}

		#endregion

		/// <summary>
		/// The flag flips both ways, but every body is woken in both cases.
		/// </summary>
		public void ToggleIsActive()
		{
			this.IsActive = !this.IsActive;

			for (int i = 0; i < this.rigidBodies.Length; i++)
			{
				this.rigidBodies[i].ActivityInformation.Activate();
			}
		}

		/// <summary>
		/// Removes the bodies and constraints that were added to the Space.
		/// </summary>
		public void RemoveFromPhysicsWorld()
		{
			foreach (var rb in this.rigidBodies)
			{
				this.JWorld.Remove(rb);
			}

			foreach (var j in this.joints)
			{
				this.JWorld.Remove(j);
			}
		}

		public void Draw(IMessageRenderer r, OldCamera camera)
		{
			this.ModelDrawer.Update();
			this.ModelDrawer.Draw(camera.ViewMatrix, camera.ProjectionMatrix);
			this.ConstraintDrawer.Update();
			this.ConstraintDrawer.Draw(camera.ViewMatrix, camera.ProjectionMatrix);
		}

		/// <summary>
		/// Visualisation of the ragdoll joints' anchors
		/// </summary>
		/// <param name="vis"></param>
		/// <param name="origin"></param>
		/// <param name="arrow"></param>
		/// <param name="brush"></param>
		private static void VisArrowLine(MethodVisualisationPoint vis, Vector3 origin, Vector3 arrow, Color brush)
		{
		}
	}
}
