using System;
using Microsoft.Xna.Framework;

namespace SandboxLib.MathSpace
{
    /// <summary>
    /// Axes a shape is mirrored across.
    /// </summary>
    [Serializable]
    public struct Mirror : IEquatable<Mirror>
    {
        public bool X;
        public bool Y;
        public bool Z;

        public static Mirror None => new Mirror();

        /// <summary>
        /// Mirroring twice across an axis cancels out.
        /// </summary>
        public Mirror Add(Mirror other)
        {
            return new Mirror { X = X != other.X, Y = Y != other.Y, Z = Z != other.Z };
        }

        /// <summary>
        /// -1 on each mirrored axis, 1 on the others.
        /// </summary>
        public Vector3 ToVec3()
        {
            return new Vector3(X ? -1 : 1, Y ? -1 : 1, Z ? -1 : 1);
        }

        public bool Equals(Mirror other) => X == other.X && Y == other.Y && Z == other.Z;

        public override bool Equals(object obj) => obj is Mirror other && Equals(other);

        public override int GetHashCode() => (X ? 1 : 0) | (Y ? 2 : 0) | (Z ? 4 : 0);
    }

    /// <summary>
    /// A transform kept as its parts: scale (mirrored on the mirror's axes), then rotation, then
    /// translation. "a.Add(b)" is a followed by b, e.g. a child's transform followed by its
    /// parent's; Sub undoes Add.
    /// </summary>
    [Serializable]
    public struct SRTMatrix
    {
        public Vector3 scale;
        public Quaternion rotation;
        public Vector3 translation;
        public Mirror mirror;

        public SRTMatrix(Vector3 scale, Quaternion rotation, Vector3 translation)
        {
            this.scale = scale;
            this.rotation = rotation;
            this.translation = translation;
            mirror = Mirror.None;
        }

        public static SRTMatrix Identity => new SRTMatrix(Vector3.One, Quaternion.Identity, Vector3.Zero);

        public Matrix TransformMat => Matrix.CreateScale(scale * mirror.ToVec3()) * Matrix.CreateFromQuaternion(rotation) * Matrix.CreateTranslation(translation);

        public WorldMatrix Transform => new WorldMatrix(TransformMat);

        public Quaternion FinalRotation => rotation;

        public Vector3 FinalTranslation => translation;

        public SRTMatrix Add(SRTMatrix then)
        {
            return new SRTMatrix(scale * then.scale, Quaternion.Concatenate(rotation, then.rotation), Vector3.Transform(translation * then.scale, then.rotation) + then.translation)
            {
                mirror = mirror.Add(then.mirror)
            };
        }

        public void Addi(SRTMatrix then)
        {
            this = Add(then);
        }

        /// <summary>
        /// Applies the other transform about the pivot point instead of the origin.
        /// </summary>
        public void Addi(SRTMatrix then, Vector3 pivot)
        {
            translation -= pivot;
            Addi(then);
            translation += pivot;
        }

        /// <summary>
        /// The transform that, followed by the other, gives this one.
        /// </summary>
        public SRTMatrix Sub(SRTMatrix other)
        {
            var inverse = Quaternion.Inverse(other.rotation);
            return new SRTMatrix(scale / other.scale, Quaternion.Concatenate(rotation, inverse), Vector3.Transform(translation - other.translation, inverse) / other.scale)
            {
                mirror = mirror.Add(other.mirror)
            };
        }

        /// <summary>
        /// Sub, leaving the other's scale out.
        /// </summary>
        public SRTMatrix SubNoScale(SRTMatrix other)
        {
            other.scale = Vector3.One;
            return Sub(other);
        }

        /// <summary>
        /// Scales the whole transform, its translation too, e.g. into other units.
        /// </summary>
        public void ScaleBy(Vector3 factor)
        {
            scale *= factor;
            translation *= factor;
        }

        public void ScaleBy(float factor)
        {
            ScaleBy(new Vector3(factor));
        }

        public void Invert()
        {
            this = Identity.Sub(this);
        }

        public bool IsZeroOrNaN()
        {
            return scale.X == 0 || scale.Y == 0 || scale.Z == 0 || float.IsNaN(scale.X + scale.Y + scale.Z + rotation.X + rotation.Y + rotation.Z + rotation.W + translation.X + translation.Y + translation.Z);
        }

        public static SRTMatrix Slerp(SRTMatrix from, SRTMatrix to, float amount)
        {
            return new SRTMatrix(Vector3.Lerp(from.scale, to.scale, amount), Quaternion.Slerp(from.rotation, to.rotation, amount), Vector3.Lerp(from.translation, to.translation, amount))
            {
                mirror = amount < 0.5f ? from.mirror : to.mirror
            };
        }

        /// <summary>
        /// The transform followed by a matrix, taken apart again into scale, rotation and
        /// translation.
        /// </summary>
        public static SRTMatrix operator *(SRTMatrix transform, Matrix matrix)
        {
            (transform.TransformMat * matrix).Decompose(out var scale, out var rotation, out var translation);
            return new SRTMatrix(scale, rotation, translation);
        }
    }

    /// <summary>
    /// Holds an SRTMatrix as a field, so its parts can be changed in place through the container.
    /// </summary>
    [Serializable]
    public class SRTContainer
    {
        public SRTMatrix Transform = SRTMatrix.Identity;

        public SRTContainer()
        {
        }

        public SRTContainer(SRTMatrix transform)
        {
            Transform = transform;
        }
    }
}
