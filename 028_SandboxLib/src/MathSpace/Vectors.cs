using Microsoft.Xna.Framework;

namespace SandboxLib.MathSpace
{
    /// <summary>
    /// A point whose space is named by its type. Add and DivBy change the value in place (through
    /// the interface, the boxed value); Zero is a new zero of the same space.
    /// </summary>
    public interface IVector3
    {
        Vector3 Value { get; }

        IVector3 Zero { get; }

        void Add(IVector3 other);

        void DivBy(int count);

        /// <summary>
        /// The point moved by the world transform.
        /// </summary>
        WorldVec3 ToWorld(ref WorldMatrix world);
    }

    /// <summary>
    /// A point in model space.
    /// </summary>
    public struct ModelLocalVec3 : IVector3
    {
        public Vector3 value;

        public ModelLocalVec3(Vector3 value)
        {
            this.value = value;
        }

        public static ModelLocalVec3 Empty => new ModelLocalVec3(Vector3.Zero);

        public Vector3 Value => value;

        public IVector3 Zero => new ModelLocalVec3(Vector3.Zero);

        public void Add(IVector3 other) => value += other.Value;

        public void DivBy(int count) => value /= count;

        public WorldVec3 ToWorld(ref WorldMatrix world) => new WorldVec3(Vector3.Transform(value, world.value));
    }

    /// <summary>
    /// A point in world space.
    /// </summary>
    public struct WorldVec3 : IVector3
    {
        public Vector3 value;

        public WorldVec3(Vector3 value)
        {
            this.value = value;
        }

        public static WorldVec3 Empty => new WorldVec3(Vector3.Zero);

        public Vector3 Value => value;

        public IVector3 Zero => new WorldVec3(Vector3.Zero);

        public void Add(IVector3 other) => value += other.Value;

        public void DivBy(int count) => value /= count;

        /// <summary>
        /// Already in world space; the transform is not applied again.
        /// </summary>
        public WorldVec3 ToWorld(ref WorldMatrix world) => this;

        public ModelLocalVec3 ToModelLocal(ref InverseWorldMatrix inverseWorld) => new ModelLocalVec3(Vector3.Transform(value, inverseWorld.value));
    }

    /// <summary>
    /// A texture coordinate laid out as a point (U, V, 0), e.g. for UV meshes.
    /// </summary>
    public struct TexCoordVector3 : IVector3
    {
        public Vector3 value;

        public TexCoordVector3(Vector2 texCoord)
        {
            value = new Vector3(texCoord, 0);
        }

        public Vector3 Value => value;

        public IVector3 Zero => new TexCoordVector3(Vector2.Zero);

        public void Add(IVector3 other) => value += other.Value;

        public void DivBy(int count) => value /= count;

        public WorldVec3 ToWorld(ref WorldMatrix world) => new WorldVec3(Vector3.Transform(value, world.value));
    }
}
