using Microsoft.Xna.Framework;

namespace SandboxLib.MathSpace
{
    /// <summary>
    /// A transform into world space. The typed matrices of this namespace keep model, bone and
    /// world spaces apart; the matrix itself is the public field value, so it can be passed by ref.
    /// </summary>
    public struct WorldMatrix
    {
        public Matrix value;

        public WorldMatrix(Matrix value)
        {
            this.value = value;
        }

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
    }
}
