/*
 * A straight spline segment: sampling is linear interpolation between the two endpoints, its
 * length is their distance, and its distributed points are just the endpoints.
 */
using SandboxLib.Foundations;
using SandboxLib.Renderers.Renderers.Manual;
using SandboxLib.Shapes._3D;
using System.Collections.Immutable;

namespace CodeModel.Blockly.Models.Splines {
    public class Line : SplineSegment {

        public Line(SplinePoint StartPoint, SplinePoint EndPoint, float? Length = null) : base(StartPoint, EndPoint, Length: Length) {
        }

        public Line With(SplinePoint StartPoint = null, SplinePoint EndPoint = null) {
            // Same length-reuse rule as CubicCurve.With: the cached Length survives only when
            // neither endpoint is replaced.
            return new Line(StartPoint ?? this.StartPoint, EndPoint ?? this.EndPoint, StartPoint == null && EndPoint == null ? (float?)Length : null);
        }

        protected override float GetLength() {
            return (EndPoint.Position - StartPoint.Position).Length();
        }

        public override ImmutableArray<SplinePoint> GetDistributedPoints(SandboxLib.Cache.IGCFreeOwner owner, float minChangeRadians) {
            // owner and minChangeRadians are not used; the result is always the two endpoints in
            // order.
            return ImmutableArray.ToImmutableArray(StartEndPoints);
        }

        public override Microsoft.Xna.Framework.Vector3 SamplePoint(float percentageAlongSegment) {
            // 0 gives StartPoint and 1 gives EndPoint; values outside that range extrapolate along
            // the line, e.g. 2 lands one segment length past the end.
            return StartPoint.Position + (EndPoint.Position - StartPoint.Position) * percentageAlongSegment;
        }

        public override void Render(SandboxLib.Render.IMessageRenderer renderer, ref Microsoft.Xna.Framework.Matrix world, Microsoft.Xna.Framework.Color brush, bool alsoRenderUntransformed = false) {
            if (renderer == null) renderer = DI.Import<ForwardRenderer>();
            LineArrowVis.RenderWithArrowHead(renderer, StartPoint.Position, EndPoint.Position, brush, world);
            if (alsoRenderUntransformed) {
                LineArrowVis.RenderWithArrowHead(renderer, StartPoint.Position, EndPoint.Position, brush, Microsoft.Xna.Framework.Matrix.Identity);
            }
        }
    }
}
