/*
 * Implements the projection interface with settable size and matrix; the constructor sets nothing,
 * so all keep their defaults until a caller assigns them.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SandboxLib.View
{
    public class SplitScreenProjection : SandboxLib.Foundations.IProjection
    {
        public int Width { get; set; }
        public int Height { get; set; }

        public Matrix ProjectionMatrix { get; set; }

        public SplitScreenProjection()
        {
        }
    }
}
