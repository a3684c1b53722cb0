/*
 * Draws the triangle found by a pick as a solid black overlay. Render returns early on a miss.
 * Otherwise it writes the three result vertices into one shared static array and draws it with
 * culling off, so it shows from either side, and with depth testing off, so geometry in front
 * never hides it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Render;

namespace SandboxLib.Utilities
{
    public static class PolygonPickerVis
    {
        /// <summary>
        /// Reused on every call, so positions from the previous Render stay until overwritten.
        /// </summary>
        private static VertexPositionColor[] pickedTriangle;
        private static RasterizerState pickedTriangleRaster;

        static PolygonPickerVis()
        {
            pickedTriangle = new[]{
                new VertexPositionColor(Vector3.Zero, Color.Black),
                new VertexPositionColor(Vector3.Zero, Color.Black),
                new VertexPositionColor(Vector3.Zero, Color.Black),
            };

            pickedTriangleRaster = new RasterizerState
            {
                FillMode = FillMode.Solid,
                CullMode = CullMode.None
            };
        }

        public static void Render(IMessageRenderer renderer, PolygonPickResult result)
        {
            if (result.IntersectionDistance == null)
                return;

            renderer.WithStates(null, DepthStencilState.None, pickedTriangleRaster, () =>
            {
                renderer.SetShaderVariant(ShaderVariants.Vertex_Colour_LineBias);

                pickedTriangle[0].Position = result.Vertex1;
                pickedTriangle[1].Position = result.Vertex2;
                pickedTriangle[2].Position = result.Vertex3;

                renderer.EachShaderPassApply(() =>
                {
                    renderer.Device.DrawUserPrimitives(PrimitiveType.TriangleList, pickedTriangle, 0, 1);
                });
            });
        }


    }
}
