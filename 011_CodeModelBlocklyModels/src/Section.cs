using System;
using System.Collections.Generic;
using CodeModel.Blockly.Models.Compose;
using CodeModel.Blockly.Models.Splines;
using Microsoft.Xna.Framework;
using SandboxLib.Cache;
using SandboxLib.MathSpace;
using SandboxLib.Utils;

namespace CodeModel.Blockly.Models
{
    public struct PatternSeekPoint
    {
        public readonly bool IsUserPoint;
        public readonly Vector3 position;
        public readonly float percent;

        public readonly OpenList<string> markerNames;
        public readonly UVRange[] UVRanges;

        public readonly Vector3? faceDir;
        public readonly Vector3? scale;
        public readonly Vector3? rotation;

        /// <summary>
        /// Only the nullable faceDir, scale and rotation may be left unset. The marker list and UV
        /// array are stored as given, not copied.
        /// </summary>
        public PatternSeekPoint(bool isUserPoint, Vector3 position, float percent, OpenList<string> markerNames, UVRange[] uvRanges, Vector3? faceDir, Vector3? scale, Vector3? rotation)
        {
            IsUserPoint = isUserPoint;
            this.position = position;
            this.percent = percent;
            this.markerNames = markerNames;
            UVRanges = uvRanges;
            this.faceDir = faceDir;
            this.scale = scale;
            this.rotation = rotation;
        }
    }

    /// <summary>
    /// A set of curves.
    /// Some Spline Sections will contain each curve, while others
    ///   will contain a subset. For example "Left" and "Right" would contain all three curves, while "Side" would only contain position curves.
    /// Also used internally for the ExtrudePattern system, with null curves permitted.
    /// </summary>
    public class CurveSection
    {
        public readonly string name;
        public readonly List<SplinePoint> posCurve;
        public readonly List<SplinePoint> scaleCurve;
        public readonly List<SplinePoint> rotCurve;

        public CurveSection(string name)
        {
            this.name = name;

            posCurve = new List<SplinePoint>();
            scaleCurve = new List<SplinePoint>();
            rotCurve = new List<SplinePoint>();
        }

        public CurveSection(string name, List<SplinePoint> posCurve, List<SplinePoint> scaleCurve = null, List<SplinePoint> rotCurve = null)
        {
            this.name = name;
            this.posCurve = posCurve;
            this.scaleCurve = scaleCurve;
            this.rotCurve = rotCurve;
        }

        /// <summary>
        /// Collects the non-empty curves, each list once, since one list can be shared for several
        /// roles. With a next section, each one also gets that section's first point appended, so
        /// it must have a point in that curve.
        /// </summary>
        public List<List<SplinePoint>> GetDistinctLists(CurveSection nextSection = null)
        {
            // Mutates the section's own lists, so calling this twice with a next section appends
            // the joining point twice.
            var results = new List<List<SplinePoint>>(3);

            // Null or empty curves are skipped, as allowed for the ExtrudePattern system.
            if (posCurve is { Count: > 0 })
            {
                results.Add(posCurve);
                if (nextSection != null)
                    posCurve.Add(nextSection.posCurve[0]);
            }

            // Reference check: a scale curve that is the same list as the position curve is
            // neither returned nor extended again.
            if (scaleCurve != null && scaleCurve.Count > 0 && !results.Contains(scaleCurve))
            {
                results.Add(scaleCurve);
                if (nextSection != null)
                    scaleCurve.Add(nextSection.scaleCurve[0]);
            }

            if (rotCurve != null && rotCurve.Count > 0 && !results.Contains(rotCurve))
            {
                results.Add(rotCurve);
                if (nextSection != null)
                    rotCurve.Add(nextSection.rotCurve[0]);
            }

            return results;
        }

        public override string ToString()
        {
            return $"{name}, {posCurve?.Count} Positions, {scaleCurve?.Count} Scales, {rotCurve?.Count} Rots";
        }
    }

    public abstract class SurfaceGroup
    {
        /// <summary>
        /// The collection of Line Markers that are applied to this spline section.
        /// These are in the Model's local reference frame
        /// </summary>
        public readonly List<LineMarkerInfo> UserLineMarkers = new List<LineMarkerInfo>();

        public readonly List<RouteCurveData> Surfaces = new List<RouteCurveData>();

        public abstract void PopulateAdjacencyModel(IGCFreeOwner owner, AdjMesh currentModel, PatternProcess pattern, List<AdjMeshSegment> allSegments, PatternLayer Layer);

        /// <summary>
        /// Clump all relevant points together and calculate the average position
        /// Used for Model positioning and such
        /// </summary>
        public Vector3 CalculateCenter()
        {
            if (Surfaces.Count > 0)
            {
                var total = Vector3.Zero;

                foreach (var surface in Surfaces)
                    total += surface.GetCenter();

                // Averages the surface centres, not the raw points, so each surface weighs the
                // same whatever its point count. For example, centres (0,0,0) and (4,2,0) give
                // (2,1,0).
                total = total / Surfaces.Count;

                return total;
            }

            // With no surfaces this is Vector3.Zero, the same as a real centre at the origin.
            return default;
        }

        /// <summary>
        /// Accumulating form: adds into the caller's running total and count, so several groups can
        /// be averaged together. The caller divides, and should check that count is above zero
        /// first.
        /// </summary>
        public void CalculateCenter(ref Vector3 total, ref int count)
        {
            if (Surfaces.Count > 0)
            {
                foreach (var surface in Surfaces)
                    surface.GetCenter(ref total, ref count);
            }
        }
    }

    /// <summary>
    /// Contains metadata that is applied to the current
    /// </summary>
    public class LineMarkerInfo
    {
        public readonly ModelLocalVec3 Position;
        public readonly OpenList<string> MarkerNames;

        /// <summary>
        /// The position is in the Model's local reference frame. The marker list is kept as given.
        /// </summary>
        public LineMarkerInfo(ModelLocalVec3 position, OpenList<string> markerNames)
        {
            Position = position;
            MarkerNames = markerNames;
        }
    }
}
