/*
 * Holds an immutable spline as a list of points and the segments between them, where each segment
 * is a straight Line or a CubicCurve. Segments are built from the points unless the caller
 * supplies them, and With and Transform return new definitions, so cached data stays with each
 * instance. TotalCurveLength is summed once and cached. GetSegment uses it to turn a percentage of
 * the whole path into one segment and a local percentage, and Sample, SamplePosition and
 * GetUniformSamples build on that. Render lazily builds a line vertex buffer, and
 * GetDistributedPoints with CalculatePercentages produces a flattened point list with percents
 * running from 0 to 1.
 */
using System.Collections.Immutable;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Cache;
using SandboxLib.Render;
using System;
using System.Collections.Generic;
using System.Linq;
using SandboxLib.Shapes._3D;
using SandboxLib.Utils;
using SandboxLib;

namespace CodeModel.Blockly.Models.Splines {
    public class SplineDefinition {
        /// <summary>
        /// While this is false, each curved segment is drawn with 20 sample steps; setting it to
        /// true would give 100.
        /// </summary>
        public const bool RENDER_WITH_ARROWS = false;

        public readonly ImmutableArray<SplinePoint> Points;
        public readonly bool IsClosed;
        public readonly ImmutableArray<SplineSegment> Segments;
        public readonly Color RenderBrush;

        /// <summary>
        /// Built on the first Render and then reused; Points and Segments cannot change on this
        /// instance, so it is not rebuilt.
        /// </summary>
        private VertexBuffer lineBuffer;

        private float totalCurveLength;
        /// <summary>
        /// Starts dirty, so the first read of TotalCurveLength computes the sum of the segment
        /// lengths.
        /// </summary>
        private bool lengthIsDirty = true;

        public SplineDefinition(IEnumerable<SplinePoint> Points, bool IsClosed, IEnumerable<SplineSegment> Segments = null, Color? RenderBrush = null) {
            this.Points = Points.ToImmutableArray();
            this.IsClosed = IsClosed;
            // When segments are passed in they are used as given, so the caller must make sure
            // they match the points.
            this.Segments = Segments == null ? CreateSegments(this.Points, IsClosed) : Segments.ToImmutableArray();
            this.RenderBrush = RenderBrush ?? Color.White;
        }

        public ImmutableArray<SplineSegment> CreateSegments(ImmutableArray<SplinePoint> points, bool isClosed) {
            // An open spline of n points has n - 1 segments, and a closed one has n, with the last
            // segment joining the final point back to the first. An open spline with fewer than
            // two points gets no segments.
            int numberOfSegments = points.Length - (isClosed ? 0 : 1);
            if (numberOfSegments <= 0) { return ImmutableArray<SplineSegment>.Empty; }
            var segments = new SplineSegment[numberOfSegments];
            for (var i = 1; i < Points.Length; i++) {
                // Two neighbours with no handle offset, or that are not Bezier points, are joined
                // by a straight Line; otherwise both are cast to SplineBezierPoint for a
                // CubicCurve.
                if (IsSinglePoint(points[i - 1]) && IsSinglePoint(points[i])) {
                    segments[i - 1] = new Line(points[i - 1], points[i]);
                } else {
                    segments[i - 1] = new CubicCurve(points[i - 1] as SplineBezierPoint, points[i] as SplineBezierPoint);
                }
            }
            if (isClosed) {
                if (IsSinglePoint(points[points.Length - 1]) && IsSinglePoint(points[0])) {
                    segments[segments.Length - 1] = new Line(points[points.Length - 1], points[0]);
                } else {
                    segments[segments.Length - 1] = new CubicCurve(points[points.Length - 1] as SplineBezierPoint, points[0] as SplineBezierPoint);
                }
            }
            return segments.ToImmutableArray();
        }

        private bool IsSinglePoint(SplinePoint point) {
            var bezierPoint = point as SplineBezierPoint;
            if (bezierPoint == null) { return true; }
            // A Bezier point counts as single only when both handles sit exactly on its position,
            // so it adds no curvature.
            return (bezierPoint.ControlPoint1.Position == bezierPoint.Position)
                && (bezierPoint.ControlPoint2.Position == bezierPoint.Position);
        }

        public SplineDefinition With(IEnumerable<SplinePoint> Points = null, Color? RenderBrush = null) {
            // New points mean the stored segments no longer fit, so they are rebuilt; when only
            // the brush changes, the existing segments are reused.
            return new SplineDefinition(Points ?? this.Points, IsClosed, Points == null ? Segments : null, RenderBrush ?? this.RenderBrush);
        }

        public static SplineDefinition CreateLine(List<SplinePoint> points, Color? renderBrush = null) {
            var segments = new List<SplineSegment>();
            for (var i = 1; i < points.Count; i++) {
                segments.Add(new Line(points[i - 1], points[i]));
            }
            // Segments here are always straight lines. The spline counts as closed only when the
            // last entry is the same object as the first, since SplinePoint defines no equality of
            // its own, and no closing segment is added.
            return new SplineDefinition(points, points.Last() == points[0], segments, renderBrush);
        }

        public SplineDefinition Transform(IGCFreeOwner owner, Matrix transform, bool setLengthDirty) {
            // Each point is transformed into a new pooled point for the owner, and With rebuilds
            // the segments from those points.
            return With(Points.Select(p => p.Transform(owner, ref transform)));
        }

        public Vector3 GetCenter() {
            Vector3 avg = Vector3.Zero;
            foreach (var p in Points) {
                avg += p.Position;
            }
            // With no points this divides zero by zero and gives NaN components.
            avg /= Points.Length;
            return avg;
        }

        public void Render(IMessageRenderer r) {
            if (Segments.Length == 0) { return; }
            // The buffer bakes in RenderBrush as it is at the first render.
            if (lineBuffer == null) { CreateLineBuffer(r.Device, RenderBrush); }

            r.SetShaderVariant(ShaderVariants.RenderType2);
            r.EachShaderPassApply(() => {
                r.Device.SetVertexBuffer(lineBuffer);
                // LineList uses two vertices per primitive, so the primitive count is half the
                // vertex count.
                r.Device.DrawPrimitives(PrimitiveType.LineList, 0, lineBuffer.VertexCount / 2);
            });
        }

        private void CreateLineBuffer(GraphicsDevice device, Color brush) {
            List<VertexPositionColor> lines = new List<VertexPositionColor>();

            foreach (var segment in Segments) {
                if (segment is Line) {
                    LineArrowVis.CreateLine(ref lines, segment.StartPoint.Position, segment.EndPoint.Position, brush);
                } else {
                    var step = (SplineDefinition.RENDER_WITH_ARROWS ? 0.01f : 0.05f);
                    // With a step of 0.05 there are 20 iterations, sampling the pairs (0, 0.05)
                    // through (0.95, 1.0), so each curve is drawn as 20 chords.
                    var numIterations = (int)(1f / step);
                    for (var i = 0; i < numIterations; i++) {
                        var percentage = i * step;
                        var p1 = segment.SamplePoint(percentage);
                        var p2 = segment.SamplePoint(percentage + step);
                        // A pair where either sample is NaN is skipped, which leaves a gap instead
                        // of a bad vertex.
                        if (!p1.IsNaN() && !p2.IsNaN()) {
                            LineArrowVis.CreateLine(ref lines, p1, p2, brush);
                        }
                    }
                }
            }

            lineBuffer = new VertexBuffer(device, typeof(VertexPositionColor), lines.Count, BufferUsage.None);
            lineBuffer.SetData(lines.ToArray());
        }

        public float TotalCurveLength {
            get {
                if (lengthIsDirty) {
                    totalCurveLength = CalculateWholeLength();
                    lengthIsDirty = false;
                }
                return totalCurveLength;
            }
        }

        private float CalculateWholeLength() {
            float length = 0;
            foreach (var segment in Segments) {
                length += segment.Length;
            }
            return length;
        }

        public Vector3 SamplePosition(float percentValue) {
            return SampleWholeCurve(percentValue);
        }

        public SplinePoint Sample(IGCFreeOwner owner, int index, int count) {
            if (index == 0) {
                // The end samples copy the real end points with their percent pinned to 0 and 1,
                // keeping markers and other data; interior samples are plain new points.
                return Segments[0].StartPoint.With(owner, Percent: 0);
            } else if (index == count - 1) {
                return Segments.Last().EndPoint.With(owner, Percent: 1);
            } else {
                // For example, with count 5, index 2 gives 2 / 4 = 0.5 of the total length.
                var percent = ((float)index / (float)(count - 1));
                return SplinePoint.Create(owner, SampleWholeCurve(percent), percent);
            }
        }

        private Vector3 SampleWholeCurve(float percentageAlongPath) {
            float percentageAlongCurve;
            var curve = GetSegment(percentageAlongPath, out percentageAlongCurve);
            return curve.SamplePoint(percentageAlongCurve);
        }

        public SplineSegment GetSegment(float percentageAlongPath, out float percentageAlongCurve) {
            int i;
            return GetSegment(percentageAlongPath, out percentageAlongCurve, out i);
        }

        public SplineSegment GetSegment(float percentageAlongPath, out float percentageAlongCurve, out int i) {
            // Worked example: segment lengths 2 and 3 with percent 0.6 give distance 3. The first
            // segment ends at 2, so the second is chosen with a local percent of (3 - 2) / 3 ≈
            // 0.33.
            var distance = TotalCurveLength * percentageAlongPath;
            var sofar = 0f;
            for (i = 0; i < Segments.Length; i++) {
                var curveLength = Segments[i].Length;
                var newdist = sofar + curveLength;
                // Because the test is >=, a distance exactly on a boundary picks the earlier
                // segment at local percent 1.
                if (newdist >= distance) {
                    percentageAlongCurve = (distance - sofar) / curveLength;
                    return Segments[i];
                }
                sofar = newdist;
            }
            // Reached when no segment ends at or beyond the distance, for example with a percent
            // above 1 or with no segments at all.
            throw new Exception("Percentage must be invalid");
        }

        /// <summary>
        /// Distribute points along the whole curve,
        /// Acts as a simplification, flattens to try to take
        /// radians change on the curve as an approximate distance to
        /// distribute points along
        /// </summary>
        public List<SplinePoint> GetDistributedPoints(IGCFreeOwner owner, float radiansChange, bool isJoinedUpCurve) {
            // Get all points for each segment, which returns a list
            // where the first point of a segment may be the same as
            // the last point of the previous segment
            var segmentPoints = new List<SplinePoint>();
            foreach (var segment in Segments) {
                var distributedPts = segment.GetDistributedPoints(owner, radiansChange);
                // Skipping the first point of a segment that starts where the previous one ended
                // avoids a duplicate point at each join.
                if ((segmentPoints.Count > 0) && (distributedPts[0].Position.Is(segmentPoints.Last().Position))) {
                    segmentPoints.AddRange(distributedPts.Skip(1));
                } else {
                    segmentPoints.AddRange(distributedPts);
                }
            }

            // If the line is joined up, check to see if the first and last point are the same
            if (isJoinedUpCurve) {
                // This requires more than one segment, so a spline made of a single segment keeps
                // both of its ends.
                if (Segments.Length > 1 && segmentPoints.Count > 1 && segmentPoints.Last().Position.Is(segmentPoints.First().Position)) {
                    segmentPoints.RemoveAt(segmentPoints.Count - 1);
                }
            }

            CalculatePercentages(segmentPoints);
            return segmentPoints;
        }

        public static void CalculatePercentages(IList<SplinePoint> mut_points, Func<Vector3, Vector3> pointConv = null) {
            if (mut_points.Count == 0) { return; }
            if (pointConv == null) {
                pointConv = new Func<Vector3, Vector3>(p => p);
            }
            var totalLen = 0f;
            for (var i = 1; i < mut_points.Count; i++) {
                // Squared distances are used, so each step's share of the total grows with its
                // squared length; pointConv maps positions before they are measured and is the
                // identity when null.
                totalLen += Vector3.DistanceSquared(pointConv(mut_points[i - 1].Position), pointConv(mut_points[i].Position));
            }
            mut_points[0].MutatePercent(0f);
            if (!totalLen.IsZeroOrNaN()) {
                var progressLen = 0f;
                for (var i = 1; i < mut_points.Count - 1; i++) {
                    // Worked example: positions at x = 0, 1 and 3 give squared steps of 1 and 4, a
                    // total of 5, so the middle point gets 0.2.
                    progressLen += Vector3.DistanceSquared(pointConv(mut_points[i - 1].Position), pointConv(mut_points[i].Position)) / totalLen;
                    mut_points[i].MutatePercent(progressLen);
                }
            } else {
                // A zero or NaN total, as when all points coincide, falls back to even spacing:
                // four points get 0, 1/3, 2/3 and 1.
                for (var i = 1; i < mut_points.Count - 1; i++) {
                    mut_points[i].MutatePercent(i * 1f / (mut_points.Count - 1));
                }
            }
            // This is set after the first point, so a single-point list ends with percent 1.
            mut_points[mut_points.Count - 1].MutatePercent(1f);
        }

        public List<SplinePoint> GetUniformSamples(IGCFreeOwner owner, int sampleCount) {
            var points = new List<SplinePoint>();
            for (var i = 0; i < sampleCount; i++) {
                var point = Sample(owner, i, sampleCount);
                // Every returned point reports UVEnabled; ranges already copied from the end
                // points are kept.
                point.MutateUVEnabled();
                points.Add(point);
            }
            return points;
        }
    }
}
