/*
 * Represents one point of a spline: a position, an optional percent from 0 to 1 along the path, a
 * user id, and optional markers, UV data and bone data. Points are pooled per owner: Create reuses
 * a pooled object or builds and registers a new one, and Free hands the object back to the pool.
 * With and Transform produce new pooled points, while the Mutate methods change a point in place,
 * which every holder of it sees.
 */
using Microsoft.Xna.Framework;
using SandboxLib.Cache;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using SandboxLib.Utils;
using SandboxLib;

namespace CodeModel.Blockly.Models.Splines {
    public class SplinePoint : IGCFreeMember {
        static GCFreeMemberPool<SplinePoint> Pool = new GCFreeMemberPool<SplinePoint>(100000);

        public Vector3 Position;
        public float Percent { get; private set; }
        /// <summary>
        /// Create defaults Percent to -1, so a point made without a percent reports false here.
        /// </summary>
        public bool HasPercent => Percent >= 0 && Percent <= 1;
        public int UserPointId;
        public OpenList<string> MarkerName;

        public ImmutableArray<string> UVIslandStart;
        public string BoneName;
        public UVRange[] UVRanges;
        public SplinePointFlags Flags;

        public bool IsUserPoint => UserPointId >= 0;
        /// <summary>
        /// UserPointId defaults to -1; values of 0 and above mark user points, and -2 marks fill
        /// points.
        /// </summary>
        public bool IsFillPoint => UserPointId == -2;
        public bool HasMarkers => MarkerName != null && MarkerName.Count > 0;
        /// <summary>
        /// IsDefaultOrEmpty also covers a default array, which has no elements to read.
        /// </summary>
        public bool IsUVStart => !UVIslandStart.IsDefaultOrEmpty;
        public bool IsBoneStart => !String.IsNullOrEmpty(BoneName);
        public bool UVEnabled => UVRanges != null;

        public IGCFreeOwner Owner { get; set; }

        protected SplinePoint() {

        }

        public virtual SplinePoint With(IGCFreeOwner owner,
            Vector3? Position = null,
            float? Percent = null,
            int? UserPointId = null,
            OpenList<string> MarkerName = null,
            IEnumerable<string> UVIslandStart = null,
            string BoneName = null,
            UVRange[] UVRanges = null,
            SplinePointFlags? Flags = null) {
            // Null arguments mean keeping the current value, so With cannot set a field to null.
            // MarkerName is copied for the owner, while other references are shared.
            return Create(owner, Position ?? this.Position, Percent ?? this.Percent, UserPointId ?? this.UserPointId, MarkerName ?? this.MarkerName?.MakeCopy(owner), UVIslandStart ?? this.UVIslandStart, BoneName ?? this.BoneName, UVRanges ?? this.UVRanges, Flags ?? this.Flags);
        }

        public virtual SplinePoint Transform(IGCFreeOwner owner, ref Matrix transform) {
            Vector3 transformed;
            transformed = Vector3.Transform(Position, transform);
            return With(owner, Position: transformed);
        }

        public void MutatePercent(float percent) {
            Percent = percent;
        }

        internal void MutatePosition(Vector3 newPosition) {
            Position = newPosition;
        }

        public virtual void MutateTransform(ref Matrix transform) {
            Vector3.Transform(ref Position, ref transform, out Position);
        }

        public void MutateUVEnabled() {
            if (UVRanges == null) {
                // A shared empty array marks UV as enabled with no ranges; a point that already
                // holds ranges keeps them.
                UVRanges = UVRange.UVIsEnabledButNoRanges;
            }
        }

        public static SplinePoint Create(IGCFreeOwner owner, Vector3 Position, float Percent = -1, int UserPointId = -1, OpenList<string> MarkerName = null, IEnumerable<string> UVIslandStart = null, string BoneName = null, UVRange[] UVRanges = null, SplinePointFlags Flags = SplinePointFlags.None) {
            var point = Pool.Get(owner);
            if (point == null) {
                point = new SplinePoint();
                // Only a new object is registered with the owner here; a pooled object comes from
                // Get for that owner.
                owner.AddMember(point);
            }
            SetPointFields(Position, Percent, UserPointId, MarkerName, UVIslandStart, BoneName, UVRanges, Flags, point);
            return point;
        }

        protected static void SetPointFields(Vector3 Position, float Percent, int UserPointId, OpenList<string> MarkerName, IEnumerable<string> UVIslandStart, string BoneName, UVRange[] UVRanges, SplinePointFlags flags, SplinePoint point) {
            point.Position = Position;
            point.Percent = Percent;
            point.UserPointId = UserPointId;
            point.MarkerName = MarkerName;
            // Null becomes an empty array, so IsUVStart can test the field without a null check.
            point.UVIslandStart = UVIslandStart == null ? ImmutableArray<string>.Empty : UVIslandStart.ToImmutableArray();
            point.BoneName = BoneName;
            point.UVRanges = UVRanges;
            point.Flags = flags;
        }

        public virtual void Clear() {
            Position = Vector3.Zero;
            // The reset Percent is 0, not the -1 that Create uses, so a cleared point reports
            // HasPercent as true.
            Percent = 0;
            UserPointId = -1;
            MarkerName = null;
            UVIslandStart = ImmutableArray<string>.Empty;
            BoneName = null;
            UVRanges = null;
            Flags = SplinePointFlags.None;
        }

        public virtual void Free() {
            Pool.Free(this);
        }

        public override string ToString() {
            return $"SplinePoint {Math.Round(Percent, 3)}%, Position {Position}";
        }
    }
}
