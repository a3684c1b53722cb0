namespace SandboxLib.Shapes._3D
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Foundations;
    using Sandbox.Visualisation.Global;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using BufferUsage = Microsoft.Xna.Framework.Graphics.BufferUsage;
    using Math = System.Math;
    using Render;
    using Sandbox.Visualisation;
    using Utils;

    /// <summary>
    /// Static helpers share a single LineArrow, so its fields are overwritten on each call and
    /// calls must not overlap.
    /// </summary>
    public static class LineArrowVis
    {
        public static LineArrow lineArrow;

        static LineArrowVis()
        {
            lineArrow = new LineArrow();
        }

        public static void ShowLine(IMessageRenderer renderer, Vector3 origin, Vector3 arrow, MethodVisualisationPoint methodVisualisationPoint)
        {
            if (!VisualisationCore.On)
            {
                return;
            }

            // The work is queued from a task but waited on at once, so the caller blocks until the
            // item is enqueued.
            Task.Run(() =>
            {
                Atom.VisualiserAnimationInProcess = true;
    
                var item = new VisualisationItem();
                // Values are captured now, and the drawing happens later when the visualisation
                // queue runs the item.
                item.VisAction = () => Render(renderer, origin, arrow, 
                    methodVisualisationPoint.Colour, Matrix.Identity);
                Atom.VisualisationActions.Enqueue(item);
    
                Atom.VisualiserAnimationInProcess = false;
            }).Wait();
        }

        public static void Render(IMessageRenderer renderer, Vector3 origin, Vector3 arrow,
            Color brush, Matrix? world = null)
        {
            lineArrow.OriginPoint = origin;
            lineArrow.ArrowPoint = arrow;
            lineArrow.Brush = brush;
            lineArrow.World = world ?? Matrix.Identity;

            lineArrow.Render(renderer);
        }

        /// <summary>
        ///   Creates a line with an arrow head pointing in direction of the arrow
        /// </summary>
        public static void RenderWithArrowHead(IMessageRenderer renderer, 
            Vector3 origin, Vector3 arrow, 
            Color brush, Matrix? world = null, Color? arrowHeadBrush = null,
            bool arrowInMiddle = false)
        {
            // NaN input returns before anything is drawn, so the shared lineArrow is left as it
            // was.
            if (origin.IsNaN() || arrow.IsNaN())
            {
                return;
            }

            if (renderer == null)
            {
                renderer = DI.Import<IMessageRenderer>();
            }

            // Equal endpoints return with nothing drawn, since the direction would be NaN.
            if (origin == arrow)
            {
                return;
            }

            Render(renderer, origin, arrow, brush, world);

                var len = (arrow - origin).Length();

                var n = Vector3.Normalize(arrow - origin);
                var p1 = n.GetPerpendicularVector();
                var p2 = Vector3.Cross(n, p1);

                if (p2.IsNaN())
                {
                    return;
                }

                p2.Normalize();
                // The head here is a fifth of the line length, capped at 5.
                var arrowLen = Math.Min(len * 0.2f, 5);

                // Arrow Head
                var p = arrow - (n * arrowLen) + p2 * arrowLen;
                Render(renderer, p, arrow, arrowHeadBrush ?? brush, world);

                p = arrow - (n * arrowLen) + -p2 * arrowLen;
                Render(renderer, p, arrow, arrowHeadBrush ?? brush, world);
        }

        /// <summary>
        ///     Make a line strip vertlist for the line, adding to the vertList given
        /// </summary>
        /// <param name="vertList"> vertex list to add line to </param>
        /// <param name="origin"> Origin of line </param>
        /// <param name="arrow"> Arrow end of line </param>
        /// <param name="world"> world matrix for the object being drawn at </param>
        public static void CreateLine(ref OpenList<VertexPositionColor> vertList,
            Vector3 origin, Vector3 arrow, Color brush, Matrix? world = null)
        {
            if (world != null)
            {
                var matrix = world.Value;
                // Points are transformed into world space here, so the list should later be drawn
                // with an identity world matrix.
                Vector3.Transform(ref origin, ref matrix, out origin);
                Vector3.Transform(ref arrow, ref matrix, out arrow);
            }

            // Start First Line
            vertList.Add(new VertexPositionColor(origin, brush));
            vertList.Add(new VertexPositionColor(arrow, brush));
        }

        /// <summary>
        ///     Make a line strip vertlist for the line, adding to the vertList given
        /// </summary>
        /// <param name="vertList"> vertex list to add line to </param>
        /// <param name="origin"> Origin of line </param>
        /// <param name="arrow"> Arrow end of line </param>
        /// <param name="world"> world matrix for the object being drawn at </param>
        public static void CreateLine(ref List<VertexPositionColor> vertList,
            Vector3 origin, Vector3 arrow, Color brush, Matrix? world = null)
        {
            if (world != null)
            {
                var matrix = world.Value;
                Vector3.Transform(ref origin, ref matrix, out origin);
                Vector3.Transform(ref arrow, ref matrix, out arrow);
            }

            // Start First Line
            vertList.Add(new VertexPositionColor(origin, brush));
            vertList.Add(new VertexPositionColor(arrow, brush));
        }


        /// <summary>
        ///     Make a line strip vertlist for the line, adding to the vertList given. The vertList is
        ///     inserted at the insertIndex location
        /// </summary>
        /// <param name="vertList"> vertex list to add line to </param>
        /// <param name="origin"> Origin of line </param>
        /// <param name="arrow"> Arrow end of line </param>
        /// <param name="world"> world matrix for the object being drawn at </param>
        public static void CreateLine(ref VertexPositionColor[] vertList, int insertIndex,
            Vector3 origin, Vector3 arrow, Color brush, Matrix? world = null)
        {
            if (world != null)
            {
                var matrix = world.Value;
                Vector3.Transform(ref origin, ref matrix, out origin);
                Vector3.Transform(ref arrow, ref matrix, out arrow);
            }

            // Start First Line
            vertList[insertIndex] = new VertexPositionColor(origin, brush);
            vertList[insertIndex + 1] = new VertexPositionColor(arrow, brush);
        }

        /// <summary>
        ///     Make a line strip vertlist for the line, adding to the vertList given
        /// </summary>
        /// <param name="vertList"> vertex list to add line to </param>
        /// <param name="origin"> Origin of line </param>
        /// <param name="arrow"> Arrow end of line </param>
        /// <param name="world"> world matrix for the object being drawn at </param>
        public static void CreateLineArrow(ref List<VertexPositionColor> vertList,
            Vector3 origin, Vector3 arrow, Color brush, Matrix? world = null)
        {
            // Make line Transformed
            vertList.Add(new VertexPositionColor(Vector3.Transform(origin, world ?? Matrix.Identity), brush));
            vertList.Add(new VertexPositionColor(Vector3.Transform(arrow, world ?? Matrix.Identity), brush));

            var len = (arrow - origin).Length();

            // Equal endpoints are not checked, so a zero-length line normalises to NaN and the p2
            // NaN check returns once only the shaft has been added.
            var n = Vector3.Normalize(arrow - origin);
            var p1 = n.GetPerpendicularVector();
            var p2 = Vector3.Cross(n, p1);

            if (p2.IsNaN())
            {
                return;
            }

            p2.Normalize();
            // Same head size rule as LineArrow: a fifth of the length, at most 2 units.
            var arrowLen = Math.Min(len * 0.2f, 2);

            // Arrow Head Start
            var p = arrow - (n * arrowLen) + p2 * arrowLen;
            vertList.Add(new VertexPositionColor(Vector3.Transform(p, world ?? Matrix.Identity), brush));
            vertList.Add(new VertexPositionColor(Vector3.Transform(arrow, world ?? Matrix.Identity), brush));
            // Arrow Head End
            p = arrow - (n * arrowLen) + -p2 * arrowLen;
            vertList.Add(new VertexPositionColor(Vector3.Transform(p, world ?? Matrix.Identity), brush));
            vertList.Add(new VertexPositionColor(Vector3.Transform(arrow, world ?? Matrix.Identity), brush));
        }

        /// <summary>
        /// The vertex count is fixed at creation; later changes to the list do not reach the
        /// buffer.
        /// </summary>
        public static VertexBuffer ToBuffer(List<VertexPositionColor> vertList)
        {
            var buffer = new VertexBuffer(DI.Import<GraphicsDevice>(), typeof (VertexPositionColor),
                vertList.Count,
                BufferUsage.None);

            buffer.SetData(vertList.ToArray());

            return buffer;
        }

        public static void DrawLineBuffer(IMessageRenderer r, VertexBuffer buffer,
            DepthStencilState depth, Matrix? world = null)
        {
            r.WithStates(BlendState.Opaque, depth, RasterizerState.CullNone, () =>
            {
                r.SetShaderVariant(ShaderVariants.Vertex_Colour_LineBias);
                r.ShaderGlobal_World = world ?? Matrix.Identity;

                r.EachShaderPassApply(() =>
                {
                    r.Device.SetVertexBuffer(buffer);
                    // The vertex count is halved because each LineList segment uses two vertices;
                    // an odd last vertex is left out.
                    r.Device.DrawPrimitives(PrimitiveType.LineList, 0, buffer.VertexCount/2);
                });
            });
        }

        public static void VisLine(IMessageRenderer renderer, 
            MethodVisualisationPoint vis, 
            Vector3 origin, Vector3 arrow,
            Color brush)
        {
            if (!VisualisationCore.On)
            {
                return;
            }
        }

        public static void VisArrowLine(IMessageRenderer renderer,
            MethodVisualisationPoint vis,
            Vector3 origin, Vector3 arrow,
            Color brush)
        {
        }
    }
}
