using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Foundations;

namespace SandboxLib.Shapes._3D
{
    /// <summary>
    /// A textured rectangle in clip space, e.g. (-1,-1) to (1,1) for the whole screen; the top of
    /// the rectangle gets texture row 0.
    /// </summary>
    public class VertexPositionTextureQuad
    {
        private static readonly short[] indices = { 0, 1, 2, 2, 3, 0 };
        private readonly VertexPositionTexture[] vertices;

        public VertexPositionTextureQuad(Vector2 min, Vector2 max)
        {
            vertices = new[]
            {
                new VertexPositionTexture(new Vector3(min.X, max.Y, 0), new Vector2(0, 0)),
                new VertexPositionTexture(new Vector3(max.X, max.Y, 0), new Vector2(1, 0)),
                new VertexPositionTexture(new Vector3(max.X, min.Y, 0), new Vector2(1, 1)),
                new VertexPositionTexture(new Vector3(min.X, min.Y, 0), new Vector2(0, 1)),
            };
        }

        /// <summary>
        /// Draws the two triangles; the caller has applied the effect pass.
        /// </summary>
        public void Render()
        {
            DI.Import<GraphicsDevice>().DrawUserIndexedPrimitives(PrimitiveType.TriangleList, vertices, 0, vertices.Length, indices, 0, 2);
        }
    }
}
