/*
 * Represents a spline point that also carries two control points, each itself a SplinePoint, so
 * that two such points can bound a cubic curve segment. Instances come from an owner-keyed pool
 * through Create rather than from the constructor. With and Transform build new pooled points and
 * copy or transform both control points along with the position, while MutateTransform changes the
 * point and its control points in place.
 */
using Microsoft.Xna.Framework;
using SandboxLib.Cache;
using SandboxLib.Utils;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace CodeModel.Blockly.Models.Splines {
    public class SplineBezierPoint : SplinePoint {
        /// <summary>
        /// Pool for Bezier points, separate from the base SplinePoint pool, so that Free hands each
        /// object back to the pool of its own type.
        /// </summary>
        static GCFreeMemberPool<SplineBezierPoint> Pool = new GCFreeMemberPool<SplineBezierPoint>(100000);

        public SplinePoint ControlPoint1;
        public SplinePoint ControlPoint2;

        /// <summary>
        /// Private, so code outside the class can only get instances through Create, which tries
        /// the pool first.
        /// </summary>
        private SplineBezierPoint() {

        }

        public override SplinePoint With(IGCFreeOwner owner,
            Vector3? Position = null,
            float? Percent = null,
            int? UserPointId = null,
            OpenList<string> MarkerName = null,
            IEnumerable<string> UVIslandStart = null,
            string BoneName = null,
            UVRange[] UVRanges = null,
            SplinePointFlags? Flags = null) {
            // Overrides the base With by copying both control points under the same owner, so the
            // new point shares no control point objects with this one.
            return With(owner, ControlPoint1.With(owner), ControlPoint2.With(owner), Position, Percent, UserPointId, MarkerName, UVIslandStart, BoneName, UVRanges, Flags);
        }

        public SplineBezierPoint With(IGCFreeOwner owner,
            SplinePoint ControlPoint1,
            SplinePoint ControlPoint2,
            Vector3? Position = null,
            float? Percent = null,
            int? UserPointId = null,
            OpenList<string> MarkerName = null,
            IEnumerable<string> UVIslandStart = null,
            string BoneName = null,
            UVRange[] UVRanges = null,
            SplinePointFlags? Flags = null) {
            // Arguments left null keep this point's values. MarkerName is copied for the new owner
            // rather than shared, while references such as UVRanges and BoneName are reused as
            // they are.
            return Create(owner, ControlPoint1, ControlPoint2, Position ?? this.Position, Percent ?? this.Percent, UserPointId ?? this.UserPointId, MarkerName ?? this.MarkerName?.MakeCopy(owner), UVIslandStart ?? this.UVIslandStart, BoneName ?? this.BoneName, UVRanges ?? this.UVRanges, Flags ?? this.Flags);
        }

        public override SplinePoint Transform(IGCFreeOwner owner, ref Matrix transform) {
            Vector3 transformed;
            transformed = Vector3.Transform(Position, transform);
            // The control points are moved by the same matrix, so the handles keep their place
            // relative to the position.
            return With(owner, ControlPoint1.Transform(owner, ref transform), ControlPoint2.Transform(owner, ref transform), transformed);
        }

        public override string ToString() {
            return $"SplineBezierPoint {Math.Round(Percent, 3)}%, Position {Position}";
        }

        public override void MutateTransform(ref Matrix transform) {
            // Changes this object and both control point objects in place, so every holder of them
            // sees the change.
            Vector3.Transform(ref Position, ref transform, out Position);
            ControlPoint1.MutateTransform(ref transform);
            ControlPoint2.MutateTransform(ref transform);
        }

        public static SplineBezierPoint Create(IGCFreeOwner owner, SplinePoint ControlPoint1, SplinePoint ControlPoint2, Vector3 Position, float Percent = -1, int UserPointId = -1, OpenList<string> MarkerName = null, IEnumerable<string> UVIslandStart = null, string BoneName = null, UVRange[] UVRanges = null, SplinePointFlags flags = SplinePointFlags.None) {
            // A pooled instance is reused when one is available; only a newly built object is
            // registered with the owner here.
            var point = Pool.Get(owner);
            if (point == null) {
                point = new SplineBezierPoint();
                owner.AddMember(point);
            }
            // Every base field is overwritten before the control points are set, so no data from
            // the object's earlier pooled use survives.
            SplinePoint.SetPointFields(Position, Percent, UserPointId, MarkerName, UVIslandStart, BoneName, UVRanges, flags, point);
            point.ControlPoint1 = ControlPoint1;
            point.ControlPoint2 = ControlPoint2;
            return point;
        }

        public override void Clear() {
            base.Clear();
            ControlPoint1 = null;
            ControlPoint2 = null;
        }

        public override void Free() {
            Pool.Free(this);
        }
    }
}
