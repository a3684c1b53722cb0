using Microsoft.Xna.Framework;

namespace SandboxLib.MathSpace
{
    /// <summary>
    /// A matrix whose space is named by its type (world, bone-local, bone-world, their inverses),
    /// so transforms of different spaces are not mixed by accident.
    /// </summary>
    public interface IMatrix
    {
        Matrix Value { get; }
    }

    /// <summary>
    /// Model space to world space. The matrix is the public field value, so it can be passed by ref.
    /// </summary>
    public struct WorldMatrix : IMatrix
    {
        public Matrix value;

        public WorldMatrix(Matrix value)
        {
            this.value = value;
        }

        public Matrix Value => value;

        public static WorldMatrix Identity => new WorldMatrix(Matrix.Identity);

        public static WorldMatrix CreateTranslation(Vector3 position)
        {
            return new WorldMatrix(Matrix.CreateTranslation(position));
        }

        /// <summary>
        /// This transform followed by the other.
        /// </summary>
        public WorldMatrix MulBy(WorldMatrix other)
        {
            return new WorldMatrix(value * other.value);
        }

        public InverseWorldMatrix ToInverseWorld()
        {
            return new InverseWorldMatrix(Matrix.Invert(value));
        }

        /// <summary>
        /// This world transform relative to the parent whose inverse world is given.
        /// </summary>
        public BoneLocalMatrix ToBoneLocal(InverseWorldMatrix inverseParentWorld)
        {
            return new BoneLocalMatrix(value * inverseParentWorld.value);
        }
    }

    /// <summary>
    /// World space back to model space.
    /// </summary>
    public struct InverseWorldMatrix : IMatrix
    {
        public Matrix value;

        public InverseWorldMatrix(Matrix value)
        {
            this.value = value;
        }

        public Matrix Value => value;
    }

    /// <summary>
    /// A bone's transform relative to its parent bone.
    /// </summary>
    public struct BoneLocalMatrix : IMatrix
    {
        public Matrix value;

        public BoneLocalMatrix(Matrix value)
        {
            this.value = value;
        }

        public Matrix Value => value;

        /// <summary>
        /// Follows this transform by the other, in place.
        /// </summary>
        public void MulBy(ref BoneLocalMatrix other)
        {
            value *= other.value;
        }

        public InverseBoneLocalMatrix ToInverse()
        {
            return new InverseBoneLocalMatrix(Matrix.Invert(value));
        }
    }

    public struct InverseBoneLocalMatrix : IMatrix
    {
        public Matrix value;

        public InverseBoneLocalMatrix(Matrix value)
        {
            this.value = value;
        }

        public Matrix Value => value;
    }

    /// <summary>
    /// A (blended) bone transform in model space, e.g. a vertex's skinning transform.
    /// </summary>
    public struct BoneWorldMatrix : IMatrix
    {
        public Matrix value;

        public BoneWorldMatrix(Matrix value)
        {
            this.value = value;
        }

        public Matrix Value => value;

        public InverseBoneWorldMatrix ToInverse()
        {
            return new InverseBoneWorldMatrix(Matrix.Invert(value));
        }
    }

    public struct InverseBoneWorldMatrix : IMatrix
    {
        public Matrix value;

        public InverseBoneWorldMatrix(Matrix value)
        {
            this.value = value;
        }

        public Matrix Value => value;

        public static InverseBoneWorldMatrix Identity => new InverseBoneWorldMatrix(Matrix.Identity);
    }
}
