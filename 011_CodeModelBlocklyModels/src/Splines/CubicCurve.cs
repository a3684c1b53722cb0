/*
 * Represents one cubic Bezier segment between two SplineBezierPoints, using the start point's
 * ControlPoint2 and the end point's ControlPoint1 as the inner handles. The static SamplePoint
 * evaluates the curve by repeated interpolation, and the other routines build on it: a fixed
 * 21-point list cached for rendering, an adaptive point set from AdaptiveBezier for callers
 * passing an angle threshold, and a six-point subdivision used both for sampling and for the
 * length that SplineSegment caches. The casts to SplineBezierPoint require both endpoints to be
 * that type, although the base fields are plain SplinePoints.
 */
using SandboxLib;
using SandboxLib.Foundations;
using SandboxLib.Renderers.Renderers.Manual;
using SandboxLib.Shapes._3D;
using Sandbox.Visualisation;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Immutable;
using SandboxLib.Cache;
using Microsoft.Xna.Framework;
using System.Runtime.CompilerServices;
using SandboxLib.Render;

namespace CodeModel.Blockly.Models.Splines {
    public class CubicCurve : SplineSegment {

        public CubicCurve(SplineBezierPoint StartPoint, SplineBezierPoint EndPoint, float? Length = null) : base(StartPoint, EndPoint, Length: Length) {

        }

        /// <summary>
        /// Keeps the cached Length only when nothing changes; replacing either endpoint passes null
        /// so the new segment recomputes it. Reading Length here computes it on this instance if it
        /// was still dirty.
        /// </summary>
        public CubicCurve With(SplineBezierPoint StartPoint = null, SplineBezierPoint EndPoint = null) {
            return new CubicCurve(StartPoint ?? (SplineBezierPoint)this.StartPoint, EndPoint ?? (SplineBezierPoint)this.EndPoint, StartPoint == null && EndPoint == null ? (float?)Length : null);
        }

        /// <summary>
        /// Filled on the first GetPointsInOrder call and never cleared, so later calls return the
        /// same list whatever owner they pass.
        /// </summary>
        private ReadOnlyCollection<SplinePoint> _pointsInOrder;
        public ReadOnlyCollection<SplinePoint> GetPointsInOrder(IGCFreeOwner owner) {

            if (_pointsInOrder != null) {
                return _pointsInOrder;
            }

            // 20 intervals give 21 points at t = 0, 0.05, ..., 1, each tagged with its t as the
            // percent.
            int noPoints = 20;

            List<SplinePoint> points = new List<SplinePoint>();
            for (int i = 0; i < noPoints + 1; i++) {
                float t = ((float)i) / ((float)noPoints);
                var pt = this.SamplePoint(t);
                points.Add(SplinePoint.Create(owner, pt, t, -1));
            }
            _pointsInOrder = points.AsReadOnly();

            return _pointsInOrder;
        }


        [AlgorithmVisualisation]
        public override ImmutableArray<SplinePoint> GetDistributedPoints(IGCFreeOwner owner, float minChangeRadians) {

            // Coincident endpoints collapse the segment to a single point.
            if (StartPoint.Position == EndPoint.Position) return ImmutableArray.Create(StartPoint);

            var a = StartPoint.Position;
            var b = ((SplineBezierPoint)StartPoint).ControlPoint2.Position;
            var c = ((SplineBezierPoint)EndPoint).ControlPoint1.Position;
            var d = EndPoint.Position;

            // Both handles sitting on their anchors means a straight line, so the two endpoints
            // alone describe it.
            if (a == b && c == d) return ImmutableArray.Create(StartPoint, EndPoint);

            // A single collapsed handle is pushed toward the opposite anchor so the tangent at
            // that end, which is proportional to the handle offset, is not zero when
            // AdaptiveBezier receives it.
            if (a == b) b += a.DirFromTo(d);
            if (c == d) c += d.DirFromTo(a);

            var spline = new AdaptiveBezier();
            spline.init(a, b, c, d, minChangeRadians);

            // Interior points carry UV data only when both endpoints have UV enabled; otherwise
            // the value is null.
            var uvEnabled = StartPoint.UVEnabled && EndPoint.UVEnabled ? UVRange.UVIsEnabledButNoRanges : null;

            // Capacity is exactly the interior count plus the two endpoints, as MoveToImmutable
            // throws when Count differs from Capacity.
            var pts = ImmutableArray.CreateBuilder<SplinePoint>(spline.m_points.Count + 2);
            pts.Add(StartPoint);
            for (int i = 0; i < spline.m_points.Count; i++) {
                // Interior points get Percent -1; the endpoints are added unchanged with whatever
                // percent they already carry.
                pts.Add(SplinePoint.Create(owner, spline.m_points[i], Percent: -1, UVRanges: uvEnabled));
            }
            pts.Add(EndPoint);
            return pts.MoveToImmutable();
        }

        public override Vector3 SamplePoint(float t) {
            var a = StartPoint.Position;
            var b = ((SplineBezierPoint)StartPoint).ControlPoint2.Position;
            var c = ((SplineBezierPoint)EndPoint).ControlPoint1.Position;
            var d = EndPoint.Position;
            SamplePoint(ref a, ref b, ref c, ref d, ref t, out var pt);
            return pt;
        }

        /// <summary>
        /// De Casteljau evaluation: three lerps between control points, then two, then one. t = 0
        /// returns a, t = 1 returns d, and t = 0.5 reduces to (a + 3b + 3c + d) / 8.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void SamplePoint(ref Vector3 a, ref Vector3 b, ref Vector3 c, ref Vector3 d, ref float t, out Vector3 pt) {

            Vector3 ab = a + (b - a) * t;
            Vector3 bc = b + (c - b) * t;
            Vector3 cd = c + (d - c) * t;

            Vector3 ab_to_bc = ab + (bc - ab) * t;
            Vector3 bc_to_cd = bc + (cd - bc) * t;

            pt = ab_to_bc + (bc_to_cd - ab_to_bc) * t;
        }

        protected override float GetLength() {
            return RecursiveLength();
        }

        public override void Render(IMessageRenderer renderer, ref Matrix world, Color brush, bool alsoRenderUntransformed = false) {
            if  (renderer == null) renderer = DI.Import<ForwardRenderer>();
            // Reuses the cached point list, building it with a fresh owner if Render is the first
            // caller.
            var pts = _pointsInOrder ?? GetPointsInOrder(new GCFreeOwner());
            for (int i = 0; i < pts.Count - 1; i++) {
                LineArrowVis.RenderWithArrowHead(renderer, pts[i].Position, pts[i + 1].Position, brush, world);
                if (alsoRenderUntransformed) {
                    // A second pass with the identity matrix draws the same arrows in the curve's
                    // own coordinates.
                    LineArrowVis.RenderWithArrowHead(renderer, pts[i].Position, pts[i + 1].Position, brush, Microsoft.Xna.Framework.Matrix.Identity);
                }
            }
        }

        /// <summary>
        /// Iterative bisection with an explicit stack: levels 0 and 1 split their interval and
        /// level 2 emits its midpoint, giving interior samples at t = 0.125, 0.375, 0.625 and
        /// 0.875, so six points in total with the endpoints.
        /// </summary>
        public List<SplinePoint> RecursiveSample(IGCFreeOwner owner) {
            var stack = new Stack<RecursionSample>();
            stack.Push(new RecursionSample(0, 1, 0));
            var points = new List<SplinePoint>(50);
            points.Add(StartPoint.With(owner, Percent: 0));

            var a = StartPoint.Position;
            var b = ((SplineBezierPoint)StartPoint).ControlPoint2.Position;
            var c = ((SplineBezierPoint)EndPoint).ControlPoint1.Position;
            var d = EndPoint.Position;

            do {
                var sample = stack.Pop();
                var t = (sample.t0 + sample.t1) / 2;

                if (sample.recursionLevel == 2) {
                    points.Add(SplinePoint.Create(owner, SamplePoint(t), t));
                } else {
                    // The right half is pushed before the left so the left half pops first and
                    // samples come out in increasing t.
                    stack.Push(new RecursionSample(t, sample.t1, sample.recursionLevel + 1));
                    stack.Push(new RecursionSample(sample.t0, t, sample.recursionLevel + 1));
                }
            } while (stack.Count > 0);

            points.Add(EndPoint.With(owner, Percent: 1));
            return points;
        }

        /// <summary>
        /// Sums the chord lengths of the same polyline RecursiveSample builds: start, four
        /// midpoints, end, i.e. five chords. A chord never exceeds the arc it cuts, so the result
        /// is at most the true curve length.
        /// </summary>
        public float RecursiveLength() {
            float length = 0;

            var stack = new Stack<RecursionSample>();
            stack.Push(new RecursionSample(0, 1, 0));

            var previousPoint = StartPoint.Position;

            do {
                var sample = stack.Pop();
                var t = (sample.t0 + sample.t1) / 2;

                if (sample.recursionLevel == 2) {
                    Vector3 point = SamplePoint(t);
                    length += Vector3.Distance(previousPoint, point);
                    previousPoint = point;
                } else {
                    stack.Push(new RecursionSample(t, sample.t1, sample.recursionLevel + 1));
                    stack.Push(new RecursionSample(sample.t0, t, sample.recursionLevel + 1));
                }
            } while (stack.Count > 0);

            // Closes the polyline with the chord from the last midpoint (t = 0.875) to the end.
            length += Vector3.Distance(previousPoint, EndPoint.Position);
            return length;
        }

        /// <summary>
        /// One pending interval [t0, t1] and its depth in the subdivision.
        /// </summary>
        public struct RecursionSample {
            public readonly float t0;
            public readonly float t1;
            public readonly int recursionLevel;
            public RecursionSample(float t0, float t1, int recursionLevel) {
                this.t0 = t0;
                this.t1 = t1;
                this.recursionLevel = recursionLevel;
            }
        }

    }
}
