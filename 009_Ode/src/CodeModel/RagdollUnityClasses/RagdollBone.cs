using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Ode.Model;

namespace CodeModel.RagdollUnityClasses
{
    /// <summary>
    /// A vector as the .ragdoll file (read by the game engine) writes it.
    /// </summary>
    public class Vec3
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }

        public Vec3()
        {
        }

        public Vec3(Vector3 value)
        {
            X = value.X;
            Y = value.Y;
            Z = value.Z;
        }
    }

    public class Quat
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public float W { get; set; }

        public Quat()
        {
        }

        public Quat(Quaternion value)
        {
            X = value.X;
            Y = value.Y;
            Z = value.Z;
            W = value.W;
        }
    }

    /// <summary>
    /// A physics body of the ragdoll, on a bone and relative to it.
    /// </summary>
    [XmlInclude(typeof(SphereRagdollBone))]
    [XmlInclude(typeof(CapsuleRagdollBone))]
    [XmlInclude(typeof(BoxRagdollBone))]
    [XmlInclude(typeof(MeshRagdollBone))]
    public abstract class RagdollBone
    {
        public string BoneName { get; set; }
        public string ParentBoneName { get; set; }
        public Vec3 Center { get; set; }
        public Quat Orientation { get; set; }
    }

    public class SphereRagdollBone : RagdollBone
    {
        public float Radius { get; set; }
    }

    public class CapsuleRagdollBone : RagdollBone
    {
        public float Radius { get; set; }
        public float Height { get; set; }
    }

    public class BoxRagdollBone : RagdollBone
    {
        public Vec3 Size { get; set; }
    }

    /// <summary>
    /// A body shaped by a mesh, written beside the .ragdoll file as its own OBJ file.
    /// </summary>
    public class MeshRagdollBone : RagdollBone
    {
        [XmlIgnore]
        public ODEModelInstance Model { get; set; }
        public bool IsConvex { get; set; }
        public string CustomFileName { get; set; }
    }

    /// <summary>
    /// The .ragdoll file: every physics body of the exported models.
    /// </summary>
    public class RagdollFile
    {
        public List<RagdollBone> RagdollBones { get; set; } = new List<RagdollBone>();
    }
}
