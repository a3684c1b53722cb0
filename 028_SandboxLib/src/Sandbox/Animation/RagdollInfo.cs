using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Sandbox.Animation.Ragdoll
{
    /// <summary>
    /// A model's ragdoll: its rigid bodies, the bones they drive and the joints between them.
    /// </summary>
    [Serializable]
    public class RagdollInfo
    {
        public List<RigidBodyInfo> RigidBodies { get; set; } = new List<RigidBodyInfo>();

        public List<BoneTargetInfo> BoneTargets { get; set; } = new List<BoneTargetInfo>();

        public List<RigidBodyJointInfo> RigidBodyJoints { get; set; } = new List<RigidBodyJointInfo>();
    }

    /// <summary>
    /// A rigid body lying along a bone, from its head to its tail.
    /// </summary>
    [Serializable]
    public class RigidBodyInfo
    {
        public string Name { get; set; }

        public Vector3 BoneHead { get; set; }

        public Vector3 BoneTail { get; set; }

        /// <summary>
        /// The body's rest transform: centred between head and tail, turned from +Y onto the
        /// bone, with the position scaled.
        /// </summary>
        public Matrix GetWorld(Vector3 scale)
        {
            var direction = BoneTail - BoneHead;
            var rotation = direction == Vector3.Zero ? Matrix.Identity : SandboxLib.MatrixExt.GetRotationMatrix(Vector3.UnitY, Vector3.Normalize(direction));
            return rotation * Matrix.CreateTranslation((BoneHead + BoneTail) / 2 * scale);
        }
    }

    [Serializable]
    public class RigidBodyBoxInfo : RigidBodyInfo
    {
        public float Width { get; set; }

        public float Height { get; set; }

        public float Depth { get; set; }
    }

    /// <summary>
    /// Where a bone is held by a rigid body, relative to the body.
    /// </summary>
    [Serializable]
    public class BoneTargetInfo
    {
        public string BoneName { get; set; }

        public string RigidBodyName { get; set; }

        public Vector3 Translation { get; set; }

        public Quaternion Rotation { get; set; } = Quaternion.Identity;

        public Matrix GetRotation()
        {
            return Matrix.CreateFromQuaternion(Rotation);
        }
    }

    /// <summary>
    /// A ball-socket joint between two rigid bodies at a point.
    /// </summary>
    [Serializable]
    public class RigidBodyJointInfo
    {
        public string ParentRigidBodyName { get; set; }

        public string ChildRigidBodyName { get; set; }

        public Vector3 Translation { get; set; }
    }
}
