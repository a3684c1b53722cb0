using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Sandbox.Animation.Ragdoll;
using SandboxLib.Animation;
using SandboxLib.GameMath;

namespace SandboxLib.Physics
{
	public class RagdollType
	{
		public RagdollInfo Info;
		public string modelContentPath;

		public readonly Matrix[] rigidbodyDefaultWorlds;
		public readonly Transform[] boneTargetDefaultWorlds;
		public readonly Vector3[] rigidbodyJointDefaultWorlds;
		public readonly BoneTargetTransform[] boneTargetTransforms;

		public RagdollType(string modelContentPath,
			RagdollInfo info,
			IModelType modelType,
			Vector3 additionalScale)
		{
			this.Info = info;
			this.modelContentPath = modelContentPath;

			// assume that (the model) matrix is the identity - positioning taken care of by jiggleworld call
			// set world transform for each rigidbody
			this.rigidbodyDefaultWorlds = new Matrix[info.RigidBodies.Count];
			for (var i = 0; i < info.RigidBodies.Count; i++)
			{
				var rigidBody = info.RigidBodies[i];
				if (!(rigidBody is RigidBodyBoxInfo))
				{
					throw new NotImplementedException();
				}
				// Every body must be a box; this check makes an unsupported shape fail here, at
				// type creation, instead of later when bodies are built.
				this.rigidbodyDefaultWorlds[i] = rigidBody.GetWorld(additionalScale);
			}

			// make a copy of the current absolute bone transforms
			var absoluteBoneTransforms = modelType.GetAbsoluteBoneTransforms();
			this.boneTargetDefaultWorlds = new Transform[info.BoneTargets.Count];

			// create the bone-rigidbody offset structures
			this.boneTargetTransforms = new BoneTargetTransform[info.BoneTargets.Count];
			for (var i = 0; i < info.BoneTargets.Count; i++)
			{
				var matrix = new BoneTargetTransform();

				// flatten index
				matrix.BoneFlattenIndex = modelType.GetBoneIndex(info.BoneTargets[i].BoneName);
				// FindIndex returns -1 for an unknown body name, and indexing
				// rigidbodyDefaultWorlds with it then throws.
				matrix.RigidBodyIndex = info.RigidBodies.FindIndex(rb => rb.Name == info.BoneTargets[i].RigidBodyName);

				// The bone target frame is its rotation, then its translation scaled by
				// additionalScale, placed relative to the body's default world.
				var rbtransform = Transform.Identity().Concat(info.BoneTargets[i].GetRotation()).ConcatTranslation(info.BoneTargets[i].Translation * additionalScale).Concat(this.rigidbodyDefaultWorlds[matrix.RigidBodyIndex]);
				this.boneTargetDefaultWorlds[i] = rbtransform;

				var boneWorld = absoluteBoneTransforms[matrix.BoneFlattenIndex]*Matrix.CreateScale(additionalScale);
				var rigidbodyWorld = rigidbodyDefaultWorlds[matrix.RigidBodyIndex];

				// The offsets come in forward/inverse pairs: bone to target to body for
				// SetPosition, body to target to bone for GetPosition, all taken in the rest pose.
				matrix.BoneToBoneTargetOffset = rbtransform.Clone().Concat(boneWorld.ToTransform().ToInverse());
				matrix.BoneTargetToRigidBodyOffset = MatrixExt.ToTransform(rigidbodyWorld).Concat(rbtransform.Clone().ToInverse());

				matrix.RigidBodyToBoneTargetOffset = rbtransform.Clone().Concat(MatrixExt.ToTransform(rigidbodyWorld).ToInverse());
				matrix.BoneTargetToBoneOffset = boneWorld.ToTransform().Concat(rbtransform.Clone().ToInverse());

				this.boneTargetTransforms[i] = matrix;
			}

			// precalculate/cache the endposition of each rigidbody joint's child
			this.rigidbodyJointDefaultWorlds = new Vector3[info.RigidBodyJoints.Count];
			for (var i = 0; i < info.RigidBodyJoints.Count; i++)
			{
				// First throws when the child name is unknown, so a bad joint fails here as well
				// as in BuildRagdoll.
				var childRigidBodyInfo = info.RigidBodies.First(rb => rb.Name == info.RigidBodyJoints[i].ChildRigidBodyName);
				// The joint translation is in the child body's local space; it is scaled by
				// additionalScale and placed by the child body's default world.
				this.rigidbodyJointDefaultWorlds[i] = Vector3.Transform(info.RigidBodyJoints[i].Translation * additionalScale, childRigidBodyInfo.GetWorld(additionalScale));
			}
		}
	}

	public class BoneTargetTransform
	{
		public int BoneFlattenIndex;
		public int RigidBodyIndex;

		public Transform BoneToBoneTargetOffset;
		public Transform BoneTargetToRigidBodyOffset;

		public Transform RigidBodyToBoneTargetOffset;
		public Transform BoneTargetToBoneOffset;
	}
}
