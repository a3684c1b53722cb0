using System;
using System.Linq;
using System.Xml.Serialization;
using SandboxLib;
using Microsoft.Xna.Framework;
using SandboxLib.MathSpace;

namespace Ode.Model
{
	/// <summary>
	/// ParentBone is not serialized; after loading, the parent has to be rebuilt from
	/// ParentFlattenIndex, which is -1 for a root.
	/// </summary>
	[Serializable]
	public class ODEBone
	{
		public string Name;
		[NonSerialized]
		[XmlIgnore]
		public ODEBone ParentBone;
		[NonSerialized]
		public int FlattenIndex;
		public int ParentFlattenIndex = -1;

		public static Vector3 RotationReferenceDir = Vector3.Up;
		/// <summary>
		/// Used when calculating rotation
		/// </summary>
		public Vector3 mainAxis = Vector3.Zero;

		/// <summary>
		/// Local space
		/// </summary>
		public Vector3 OriginalHead = Vector3.Zero;
		/// <summary>
		/// Local space
		/// </summary>
		public Vector3 OriginalTail = ODEBone.RotationReferenceDir;
		/// <summary>
		/// Calculated from head tail, indicates the original global direction AFTER an SRT is applied. Equivalent of
		/// GlobalDir before an SRT is applied
		/// </summary>
		public Vector3 OriginalDir = ODEBone.RotationReferenceDir;
		/// <summary>
		/// Calcualted, derived from head, tail, mAxis
		/// </summary>
		public SRTMatrix OriginalWorld = SRTMatrix.Identity;
		/// <summary>
		/// length between head tail after srt applied
		/// </summary>
		public float OriginalLength = 1;
		[XmlIgnore]
		public SRTMatrix OriginalWorldCenter
		{
			get
			{
				var orig = this.OriginalWorld;
				// Moves from the head to the bone's midpoint: a head at the origin with up
				// direction and length 2 gives a centre at (0,1,0).
				orig.translation += this.OriginalDir * (this.OriginalLength / 2);
				return orig;
			}
		}

		public Vector3 GlobalDir = ODEBone.RotationReferenceDir;
		public SRTMatrix GlobalWorld = SRTMatrix.Identity;
		public float GlobalLength = 1;
		public SRTMatrix PhysicsGlobalWorld = SRTMatrix.Identity;
		[XmlIgnore]
		public Vector3 GlobalHead
		{
			get
			{
				return this.GlobalWorld.translation;
			}
		}
		[XmlIgnore]
		public Vector3 GlobalTail
		{
			get
			{
				return this.GlobalHead + (this.GlobalDir * this.GlobalLength);
			}
		}

		[XmlIgnore]
		public BoneLocalMatrix LocalWorld
		{
			get
			{
				// For a child bone, its global transform is multiplied by the inverse of the
				// parent's global transform, giving its transform relative to the parent.
				var globalWorldEV = GlobalWorld.Transform;
				if(this.ParentBone != null)
				{
					var invParentWorldEV = this.ParentBone.GlobalWorld.Transform.ToInverseWorld();
					return globalWorldEV.ToBoneLocal(invParentWorldEV);
				} else
				{
					return new BoneLocalMatrix(globalWorldEV.value);
				}
			}
		}

		/// <summary>
		/// Omitted arguments keep their current values; every derived field is recomputed and the
		/// global pose is reset to identity.
		/// </summary>
		public void SetHeadTail(Vector3? head = null, Vector3? tail = null, Vector3? newMainAxis = null)
		{
			if(head.HasValue)
			{
				this.OriginalHead = head.Value;
			}
			if(tail.HasValue)
			{
				this.OriginalTail = tail.Value;
			}
			if(newMainAxis.HasValue)
			{
				this.mainAxis = newMainAxis.Value;
			}
			// Equal head and tail give a zero vector, and normalizing it gives NaN.
			this.OriginalDir = Vector3.Normalize(this.OriginalTail - this.OriginalHead);
			var rot = ODEBone.CreateRotation(this.mainAxis, this.OriginalDir);
			this.OriginalWorld = new SRTMatrix(Vector3.One, rot, this.OriginalHead);
			this.OriginalLength = (this.OriginalTail - this.OriginalHead).Length();

			this.GlobalDir = ODEBone.RotationReferenceDir;
			this.GlobalWorld = SRTMatrix.Identity;
			this.GlobalLength = 1;
			this.PhysicsGlobalWorld = SRTMatrix.Identity;
		}

		/// <summary>
		/// Apply a Matrix to global world. This could come from a call to AnimationPlayer.GetBoneTransform
		/// Which is offset STRICTLY relative to the original world
		/// </summary>
		public void SetTransformMod(SRTMatrix transformMod)
		{
			var rot = Matrix.CreateFromQuaternion(transformMod.rotation);
			this.GlobalDir = Vector3Ext.TransformNormalise(this.OriginalDir, rot);
			// Scales the rest length by the modifier's scale vector, so a non-uniform scale
			// changes the length by the direction's components.
			this.GlobalLength = (this.OriginalDir * this.OriginalLength * transformMod.scale).Length();

			this.GlobalWorld = this.OriginalWorld.Add(transformMod);
			var phyGW = this.GlobalWorld;
			// The physics transform sits at the bone's midpoint, as a body is centred there rather
			// than at the head.
			phyGW.translation += this.GlobalDir * (this.GlobalLength / 2);
			this.PhysicsGlobalWorld = phyGW;
		}

		/// <summary>
		/// Turns the up reference onto dir around their cross product; mainAxis is not used.
		/// </summary>
		private static Quaternion CreateRotation(Vector3 mainAxis, Vector3 dir)
		{
			var rot = Quaternion.Identity;
			var quatFrom = ODEBone.RotationReferenceDir;
			var cross = Vector3.Cross(quatFrom, dir);
			// A zero cross product means dir is parallel to up, so identity is kept, even when dir
			// points straight down.
			if(cross.LengthSquared() != 0)
			{
				cross.Normalize();
				var dot = Vector3.Dot(quatFrom, dir);
				var angle = (float)System.Math.Acos(dot);
				rot *= Quaternion.CreateFromAxisAngle(cross, angle);
			}

			return rot;
		}

		public override string ToString()
		{
			return $"{base.ToString()}, Name: {this.Name}";
		}
	}
}
