using Microsoft.Xna.Framework;

namespace SandboxLib.Shapes._2D
{
    /// <summary>
    /// A rectangle with float edges.
    /// </summary>
    public struct RectangleF
    {
        public float X;
        public float Y;
        public float Width;
        public float Height;

        public RectangleF(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public float Right => X + Width;

        public float Bottom => Y + Height;

        /// <summary>
        /// The whole-pixel rectangle (edges rounded down, sizes rounded).
        /// </summary>
        public Rectangle ToRect()
        {
            return new Rectangle((int)System.Math.Floor(X), (int)System.Math.Floor(Y), (int)System.Math.Round(Width), (int)System.Math.Round(Height));
        }
    }
}
