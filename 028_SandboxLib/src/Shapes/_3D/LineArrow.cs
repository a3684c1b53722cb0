/*
 * Draws one coloured 3D line segment through an IMessageRenderer, optionally with a two-stroke
 * arrow head at its end. The two-vertex buffer is refilled from OriginPoint, ArrowPoint and Brush
 * on every Render call, so those fields must be set before it. SimpleRender sets them and draws,
 * and SimpleRenderArrowHead calls it three times: once for the shaft and once for each head
 * stroke.
 */
namespace SandboxLib.Shapes._3D
{
    using System;
    using Foundations;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Render;

    public class LineArrow : Control3D
    {
        public Color Brush;
        public Vector3 ArrowPoint;
        public Vector3 OriginPoint;
        /// <summary>
        /// Reused for every draw; its two vertices form exactly one LineList primitive.
        /// </summary>
        private readonly VertexPositionColor[] verts;

        public LineArrow()
        {
            verts = new VertexPositionColor[2];
            Brush = Color.Red;
        }


        public static LineArrow Line = new LineArrow();
        public static RasterizerState DepthBiasedState = new RasterizerState
        {
            DepthBias = 0.01f,
            CullMode = CullMode.None,
        };


        public override void RenderWithStates(IMessageRenderer renderer)
        {
            renderer.WithStates(null, DepthStencilState.Default, null, () =>
            {
                renderer.SetShaderVariant(ShaderVariants.Vertex_Colour_LineBias);
                // Render does not set the world matrix itself, so it is set here before drawing.
                renderer.Set_ShaderGlobal_World(ref World);

                Render(renderer);
            });
        }

        public override void Render(IMessageRenderer renderer)
        {
            renderer.SetShaderVariant(ShaderVariants.Vertex_Colour_LineBias);

            verts[0].Position = OriginPoint;
            verts[0].Color = Brush;

            verts[1].Position = ArrowPoint;
            verts[1].Color = Brush;

            renderer.EachShaderPassApply(() =>
            {
                Device.DrawUserPrimitives(PrimitiveType.LineList, verts, 0, 1);
            });
        }

        public void SimpleRender(Vector3 origin, Vector3 arrow, Color brush, Matrix? world = null, 
            IMessageRenderer renderer = null)
        {
            if (renderer == null)
            {
                renderer = DI.Import<IMessageRenderer>();
            }

                OriginPoint = origin;
                ArrowPoint = arrow;
                Brush = brush;
                // With no world given, the renderer keeps whatever world matrix it already holds.
                if (world != null)
                {
                    renderer.ShaderGlobal_World = world.Value;
                }

                Render(renderer);
        }

        public void SimpleRenderArrowHead(Vector3 origin, Vector3 arrow, Color brush, Matrix? world = null,
            IMessageRenderer renderer = null, float? maxArrowLineLen = null)
        {
            // A zero-length line has no direction, and normalizing a zero vector would give NaN.
            if (origin == arrow)
            {
                return;
            }

            SimpleRender(origin, arrow, brush, world, renderer);

                var len = (arrow - origin).Length();

                var n = Vector3.Normalize(arrow - origin);
                var p1 = Vector3Ext.GetPerpendicularVector(n);
                var p2 = Vector3.Cross(n, p1);

                // If p2 comes out zero or NaN, no sideways axis for the head exists, so only the
                // shaft is drawn.
                if (Vector3Ext.IsZeroOrNaN(p2))
                {
                    return;
                }

                p2.Normalize();
                // The head is a fifth of the length, capped at 2: length 5 gives 1, and length 20
                // gives 4, which is capped to 2.
                var arrowLen = Math.Min(len * 0.2f, 2);
                if (maxArrowLineLen != null && arrowLen > maxArrowLineLen.Value)
                {
                    arrowLen = maxArrowLineLen.Value;
                }

                // Arrow Head
                var p = arrow - (n * arrowLen) + p2 * arrowLen;
                // Each stroke runs to the tip from arrowLen back along n and arrowLen to one side
                // along p2, and the next stroke uses the other side, forming a V.
                SimpleRender(p, arrow, brush, world, renderer);

                p = arrow - (n * arrowLen) + -p2 * arrowLen;
                SimpleRender(p, arrow, brush, world, renderer);
        }
    }
}
