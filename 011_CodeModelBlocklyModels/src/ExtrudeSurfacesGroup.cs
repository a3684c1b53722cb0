/*
 * Builds adjacency links between consecutive extruded surface cross-sections and registers snap
 * points for the editor. PopulateAdjacencyModel turns each surface into an AdjMeshSegment, appends
 * it to the model and to the shared allSegments list, and links it to the segment before it. Links
 * live on each point as NextSegmentPoints and PrevSegmentPoints lists of linked-list nodes. Simple
 * cases are paired by point count; differing counts are paired by matching user point IDs and then
 * by fraction of path length between matches, which can insert interpolated points into the
 * earlier segment. The gaps this leaves are closed by JoinUpUnlinkedSegmentPoints, which
 * propagates backward and then forward through allSegments for as long as new points keep being
 * created.
 */
using CodeModel.Blockly.Models.Compose;
using CodeModel.Blockly.Models.Splines;
using CodeModel.Blockly.Models._3d;
using CodeModel.Updater.Diff;
using CodeModel._2_0;
using Microsoft.Xna.Framework;
using Newtonsoft.Json;
using Sandbox;
using SandboxLib;
using SandboxLib.Cache;
using SandboxLib.Foundations;
using SandboxLib.MathSpace;
using SandboxLib.Renderers;
using SandboxLib.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox.Visualisation;
using Sandbox.Visualisation.Global;

namespace CodeModel.Blockly.Models
{
    public class ExtrudeSurfacesGroup : SurfaceGroup
    {

        /// <summary>
        /// Runs two independent stages: snap points from the pattern's "position" line marker, then
        /// segment creation and linking for Surfaces. allSegments may already hold segments from
        /// earlier calls, so the first new segment links onto its last entry. UserLineMarkers is
        /// read at the same index as Surfaces, so it must be at least as long.
        /// </summary>
        [AlgorithmVisualisation]
        public override void PopulateAdjacencyModel(IGCFreeOwner owner, AdjMesh currentModel, PatternProcess pattern, List<AdjMeshSegment> allSegments, PatternLayer layer)
        {
            var vis = H.Info(nameof(PopulateAdjacencyModel));

            // curveItem is only used when a line is returned; each spline point goes through the
            // line's own command first and then the curve item's command.
            var line = ComposeLineMarkerBlock.GetLine(pattern, "position", 0, out var curveItem);
            if (line != null)
            {
                var spline = line.Spline.Points;
                // The pooled list is handed back with CacheExtensions.Free after the loop, so ps
                // must not be kept beyond that point.
                var ps = CacheExtensions.GetList<Vector3>(spline.Length);
                ps.AddRange(line.Spline.Points.Select(p => {
                    var p0 = line.Command.Process(p.Position);
                    return curveItem.command.Process(p0);
                }));

                for (int i = 0; i < ps.Count; i++)
                {
                    Vector3 p = ps[i];
                    // A position already covered by a user point on a marked surface is skipped
                    // here, so it gets its snap point from the surface loop below instead.
                    if (HasOverlapWithUserSurfacePoint(p))
                    {
                        continue;
                    }
                    // The direction points toward the next spline point, and the last point reuses
                    // the direction from its predecessor. For points (0,0,0), (0,0,2), (1,0,2)
                    // this gives along +Z, along +X, along +X.
                    var offset = i == ps.Count - 1 ? ps[i - 1].DirFromTo(p) : p.DirFromTo(ps[i + 1]);
                    // A zero or NaN direction can come from two consecutive coinciding points;
                    // such points get no snap point.
                    if(offset.IsZeroOrNaN())
                    {
                        continue;
                    }
                    // The spline index i is stored as the first index and -1 as the second, unlike
                    // surface snap points, which store a marked-surface counter and a point
                    // counter.
                    var vsp = VisualSnapPoint.Create(owner, new ModelLocalVec3(p), offset, i, -1, layer, null);
                    layer.UserPoints.Add(vsp);
                }
                CacheExtensions.Free(ps);

                // The ":center" marker adds one more snap point. It is transformed only by the
                // curve item's command, not by line.Command, and it gets an up-facing direction
                // and -1 for both indices.
                var linepos = line.GetMarkerPosition(null, ":center");
                if (linepos != null)
                {
                    var cp = curveItem.command.Process(linepos.Value);

                    var vsp = VisualSnapPoint.Create(owner, new ModelLocalVec3(cp), Vector3.UnitY, -1, -1, layer, null);
                    layer.UserPoints.Add(vsp);
                }
            }

            if (Surfaces.Count > 0)
            {
                // curSegment starts as the last segment already in allSegments, so this group's
                // first surface links onto it. segmentArrayIdx tracks curSegment's index in
                // allSegments and is -1 when the list is empty.
                var curSegment = allSegments.LastOrDefault();
                var segmentArrayIdx = allSegments.Count - 1;
                // Set by LinkSegmentsTogether to the earlier segment of the first pair that needed
                // ID-based joining; forward propagation starts there once every surface is linked.
                AdjMeshSegment firstForwardSegment = null;
                // Shared by every JoinUpUnlinkedSegmentPoints call, each of which clears it first,
                // so it only guards against repeats within a single segment pass.
                var processed = new HashSet<AdjMeshPoint>();
                // Counts only surfaces that have a user line marker, so snap point surface indices
                // stay dense. For example, markers on surfaces 0 and 2 give indices 0 and 1.
                var userSurfaceIdx = 0;

                for (int i = 0; i < Surfaces.Count; i++)
                {
                    var s = Surfaces[i];
                    // Each surface becomes one segment, built from its UV ranges, the surface
                    // itself and the bones of its curve.
                    var cur = AdjMeshSegment.Create(owner, currentModel, pattern.Name, s.UVRanges, s, s.Curve.GetOdeBones());

                    if (curSegment != null)
                    {
                        // A true result means points were inserted into curSegment, which leaves
                        // its backward links incomplete. The loop repairs allSegments[j] through
                        // its Prev links, inserting into allSegments[j-1] as needed. It walks
                        // toward index 1 only while each repair inserts further points; index 0
                        // has no predecessor.
                        if (LinkSegmentsTogether(owner, curSegment, cur, ref vis, ref firstForwardSegment))
                        {
                            for (int j = segmentArrayIdx; j > 0; j--)
                            {
                                if (!ExtrudeSurfacesGroup.JoinUpUnlinkedSegmentPointsGoingBackward(owner, allSegments[j], processed, vis))
                                {
                                    break;
                                }
                            }
                        }
                    }

                    // cur is appended only after linking, so during the backward walk allSegments
                    // still ends at curSegment.
                    currentModel.Segments.Add(cur);
                    curSegment = cur;

                    allSegments.Add(cur);
                    // Keeps segmentArrayIdx equal to curSegment's index for the next iteration's
                    // backward walk.
                    segmentArrayIdx++;

                    #region Make VisualSnapPoints
                    // v numbers this segment's user points in list order, and each snap point also
                    // receives the point's vertex.
                    if (UserLineMarkers[i] != null)
                    {
                        var v = 0;
                        foreach (var p in cur.points
                                .Where(p => p.Point.IsUserPoint)) {
                            var vsp = VisualSnapPoint.Create(owner, 
                                new ModelLocalVec3(p.Point.Position), p.VertexPoint.Normal, userSurfaceIdx, v, layer, p.VertexPoint);
                            layer.UserPoints.Add(vsp);
                            v++;
                        }
                        userSurfaceIdx++;
                    }
                    #endregion
                }
                // Forward repair starts at the first segment that needed ID-based joining and
                // fills the Next links of allSegments[i] toward allSegments[i+1]. It stops before
                // the last segment, which has no successor, or as soon as a pass inserts nothing.
                if (firstForwardSegment != null)
                {
                    var idx = allSegments.IndexOf(firstForwardSegment);
                    for (int i = idx; i < allSegments.Count - 1; i++)
                    {
                        if (!ExtrudeSurfacesGroup.JoinUpUnlinkedSegmentPointsGoingForward(owner, allSegments[i], processed, vis))
                        {
                            break;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// True when pos matches, by Vector3.Is, a user point on any surface that has a user line
        /// marker; unmarked surfaces are ignored.
        /// </summary>
        private bool HasOverlapWithUserSurfacePoint(Vector3 pos)
        {
            for (int i = 0; i < Surfaces.Count; i++)
            {
                if (UserLineMarkers[i] == null)
                {
                    continue;
                }
                foreach (var p in Surfaces[i].Points)
                {
                    if (p.IsUserPoint && p.Position.Is(pos))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        #region Compose

        /// <summary>
        /// Assume Surface and SurfaceGroup points are in same order
        /// 
        /// And all surfaces points are in the same order.
        /// 
        /// <summary>
        /// <param name="owner"></param>
        /// <param name="curSegment"></param>
        /// <param name="nextSegment"></param>
        private bool LinkSegmentsTogether(IGCFreeOwner owner, AdjMeshSegment curSegment, AdjMeshSegment nextSegment, ref MethodVisualisationPoint vis, ref AdjMeshSegment firstForwardSegment)
        {
            // Picks a pairing by point count. If either segment is empty, nothing is linked. A
            // single point on either side fans out to every point of the other side. Equal counts
            // pair nodes by position in list order. Otherwise user point IDs decide. Only that
            // last case can return true, and only when it inserted points.
            var joined = false;
            if (curSegment.points.Count == 0 || nextSegment.points.Count == 0)
            {
                return joined;
            }

            var curCenter = curSegment.GetCenter();
            if (curSegment.points.Count == 1)
            {
                var curSP = curSegment.points.First;
                var otherSP = nextSegment.points.First;
                // Example: one point A against next points X, Y, Z gives A.Next = [X, Y, Z], and
                // each of X, Y, Z gets A in Prev.
                for (var otherP = otherSP; otherP != null; otherP = otherP.Next)
                {
                    curSP.Value.NextSegmentPoints.Add(otherP);
                    otherP.Value.PrevSegmentPoints.Add(curSP);
                }
            }
            else if (nextSegment.points.Count == 1)
            {
                var curSP = curSegment.points.First;
                var otherSP = nextSegment.points.First;
                while (curSP != null)
                {
                    curSP.Value.NextSegmentPoints.Add(otherSP);
                    otherSP.Value.PrevSegmentPoints.Add(curSP);
                    curSP = curSP.Next;
                }
            }
            else if (curSegment.points.Count == nextSegment.points.Count)
            {
                var curSP = curSegment.points.First;
                var otherSP = nextSegment.points.First;
                while (curSP != null)
                {
                    curSP.Value.NextSegmentPoints.Add(otherSP);
                    otherSP.Value.PrevSegmentPoints.Add(curSP);
                    curSP = curSP.Next;
                    otherSP = otherSP.Next;
                }
            }
            else
            {
                // The arguments are swapped and linkForward is false. nextSegment is walked as the
                // current side and interpolated points are inserted into curSegment.
                // LinkSegmentPoints still puts curSegment points in the Prev lists of nextSegment
                // points, and nextSegment points in the Next lists of curSegment points.
                joined = ExtrudeSurfacesGroup.JoinUpPointsWithSameIDs(owner, nextSegment, curSegment, false, vis, out _, out _);
                // Only the first such pair is recorded, so forward repair also covers every later
                // pair.
                if (firstForwardSegment == null)
                {
                    firstForwardSegment = curSegment;
                }
            }

            return joined;
        }

        /// <summary>
        /// Join up the points of two segments that share user point IDs.
        /// 
        /// User points must be sorted
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="curSegment"></param>
        /// <param name="nextSegment"></param>
        private static bool JoinUpPointsWithSameIDs(IGCFreeOwner owner, AdjMeshSegment curSegment, AdjMeshSegment nextSegment, bool linkForward, MethodVisualisationPoint vis,
            out LinkedListNode<AdjMeshPoint> firstPoint, out LinkedListNode<AdjMeshPoint> firstOtherPoint)
        {
            // Walks both lists in one pass. Non-user points on the current side, and non-matching
            // points on the other side, are stepped over while their edge lengths accumulate, so
            // IDs must appear in the same order on both sides or the other list runs out early.
            // Example: current A(id 1), b, c, D(id 2) against other X(id 1), Y(id 2). A links to
            // X, the spans grow to |Ab|+|bc|+|cD| and |XY|, then D links to Y, and b and c are
            // placed along X→Y by fraction.
            firstPoint = null;
            firstOtherPoint = null;
            var curPoint = curSegment.points.First;
            var otherPoint = nextSegment.points.First;
            var prevPoint = (LinkedListNode<AdjMeshPoint>)null;
            var prevOtherPoint = (LinkedListNode<AdjMeshPoint>)null;
            var curInterSegmentLength = (float)0;
            var otherInterSegmentLength = (float)0;
            // The colour changes per span and only feeds the visualisation calls.
            var col = Atom.RNG.NextColour();
            var joined = false;
            while (curPoint != null)
            {
                if (otherPoint == null)
                {
                    // Once the other list runs out, the remaining cur user points cannot match, so
                    // the rest of the cur list is counted into the tail span.
                    for (; curPoint.Next != null; curPoint = curPoint.Next)
                    {
                        curInterSegmentLength += Vector3.Distance(curPoint.Value.Point.Position, curPoint.Next.Value.Point.Position);
                        VisLine(vis, curPoint.Value.Point.Position, curPoint.Next.Value.Point.Position, col);
                    }
                    break;
                }
                // A current point without a user ID can never match, so its outgoing edge joins
                // the current span and the walk moves on while the other side waits.
                if (!curPoint.Value.Point.IsUserPoint)
                {
                    if (curPoint.Next != null)
                    {
                        curInterSegmentLength += Vector3.Distance(curPoint.Value.Point.Position, curPoint.Next.Value.Point.Position);
                        VisLine(vis, curPoint.Value.Point.Position, curPoint.Next.Value.Point.Position, col);
                    }
                    curPoint = curPoint.Next;
                }
                else if (!otherPoint.Value.Point.IsUserPoint || (curPoint.Value.Point.UserPointId != otherPoint.Value.Point.UserPointId))
                {
                    // An other point that is not a user point, or whose ID differs from the
                    // waiting current user point, is stepped over the same way on the other side.
                    if (otherPoint.Next != null)
                    {
                        otherInterSegmentLength += Vector3.Distance(otherPoint.Value.Point.Position, otherPoint.Next.Value.Point.Position);
                        VisLine(vis, otherPoint.Value.Point.Position, otherPoint.Next.Value.Point.Position, col);
                    }
                    otherPoint = otherPoint.Next;
                }
                else
                {
                    // Matching IDs are linked directly, then the span since the previous match is
                    // filled in by length fraction.
                    ExtrudeSurfacesGroup.LinkSegmentPoints(curPoint, otherPoint, linkForward, vis: vis);
                    VisArrowLine(vis, curPoint.Value.Point.Position, otherPoint.Value.Point.Position, Color.Orange);
                    if (firstPoint == null)
                    {
                        firstPoint = curPoint;
                        firstOtherPoint = otherPoint;
                    }
                    if (prevPoint != null)
                    {
                        if (ExtrudeSurfacesGroup.JoinUpInnerPointsByPercentage(owner, prevPoint, curPoint, curInterSegmentLength, prevOtherPoint, otherPoint, otherInterSegmentLength, linkForward, vis))
                        {
                            joined = true;
                        }
                    }
                    prevPoint = curPoint;
                    prevOtherPoint = otherPoint;
                    col = Atom.RNG.NextColour();
                    // Spans restart with the first edge after this match. At a list end the span
                    // becomes zero, which later skips the wrap-around span.
                    if (curPoint.Next == null)
                    {
                        curInterSegmentLength = 0;
                    }
                    else
                    {
                        curInterSegmentLength = Vector3.Distance(curPoint.Value.Point.Position, curPoint.Next.Value.Point.Position);
                        VisLine(vis, curPoint.Value.Point.Position, curPoint.Next.Value.Point.Position, col);
                    }
                    if (otherPoint.Next == null)
                    {
                        otherInterSegmentLength = 0;
                    }
                    else
                    {
                        otherInterSegmentLength = Vector3.Distance(otherPoint.Value.Point.Position, otherPoint.Next.Value.Point.Position);
                        VisLine(vis, otherPoint.Value.Point.Position, otherPoint.Next.Value.Point.Position, col);
                    }
                    curPoint = curPoint.Next;
                    otherPoint = otherPoint.Next;

                }
            }
            // The wrap-around span from the last match runs to the end of each list and then
            // across the closing edge from Last back to First, treating both segments as loops. It
            // is skipped when no ID matched or when the current side ended exactly on a match.
            if (prevPoint != null && curInterSegmentLength > 0)
            {
                curInterSegmentLength += Vector3.Distance(curSegment.points.First.Value.Point.Position, curSegment.points.Last.Value.Point.Position);
                VisLine(vis, curSegment.points.First.Value.Point.Position, curSegment.points.Last.Value.Point.Position, col);

                if (otherPoint != null)
                {
                    for (; otherPoint.Next != null; otherPoint = otherPoint.Next)
                    {
                        otherInterSegmentLength += Vector3.Distance(otherPoint.Value.Point.Position, otherPoint.Next.Value.Point.Position);
                        VisLine(vis, otherPoint.Value.Point.Position, otherPoint.Next.Value.Point.Position, col);
                    }
                }

                otherInterSegmentLength += Vector3.Distance(nextSegment.points.First.Value.Point.Position, nextSegment.points.Last.Value.Point.Position);
                VisLine(vis, nextSegment.points.First.Value.Point.Position, nextSegment.points.Last.Value.Point.Position, col);

                // Null end nodes make JoinUpInnerPointsByPercentage walk the current side up to
                // the end of its list.
                if (ExtrudeSurfacesGroup.JoinUpInnerPointsByPercentage(owner, prevPoint, null, curInterSegmentLength, prevOtherPoint, null, otherInterSegmentLength, linkForward, vis))
                {
                    joined = true;
                }
            }

            return joined;
        }

        /// <summary>
        /// Join inner points inside a pair of inter region lengths (which are separated by user points) based on length percentage along the route.
        ///
        /// <summary>
        /// <param name="owner"></param>
        /// <param name="curP1"></param>
        /// <param name="curP2"></param>
        /// <param name="curLength"></param>
        /// <param name="otherP1"></param>
        /// <param name="otherP2"></param>
        /// <param name="otherLength"></param>
        /// <returns>Returns true if inter points were created</returns>
        public static bool JoinUpInnerPointsByPercentage(IGCFreeOwner owner, LinkedListNode<AdjMeshPoint> curP1, LinkedListNode<AdjMeshPoint> curP2, float curLength, LinkedListNode<AdjMeshPoint> otherP1, LinkedListNode<AdjMeshPoint> otherP2, float otherLength, bool linkForward, MethodVisualisationPoint vis)
        {
            // A span length of zero or less leaves no path to measure fractions along, so nothing
            // is linked and false is returned.
            if (curLength <= 0 || otherLength <= 0)
            {
                return false;
            }

            bool createdNewOtherPoint = false;
            // The walk starts at the node after curP1, wrapping to the first node when curP1 is
            // last, and stops before curP2; a null curP2 lets it run to the list end. curPDistance
            // is the path length from curP1 to curP.
            var curP = curP1.Next == null ? curP1.List.First : curP1.Next;
            var curPDistance = Vector3.Distance(curP1.Value.Point.Position, curP.Value.Point.Position);

            // otherPDistance is the path length from the starting otherP1 to the start of the edge
            // under test. It carries over between current points because scanning resumes from the
            // updated otherP1 instead of restarting.
            var otherPDistance = (float)0;

            while (curP != null && curP != curP2)
            {
                // Example: curLength 10 with current points at 4 and 7 gives 0.4 and 0.7. Against
                // one other edge X→Y of length 20, the first inserts a point 8 along. Scanning
                // then resumes there with otherPDistance 8 and edge fractions 0.4 to 1.0, and
                // (0.7-0.4)/0.6 = 0.5 of the remaining 12 places the second point 14 from X.
                var curPct = curPDistance/curLength;

                var otherP = otherP1;
                while (otherP != null && otherP != otherP2)
                {
                    var otherP1Next = otherP.Next == null ? otherP.List.First : otherP.Next ;
                    var otherP2Distance1 = Vector3.Distance(otherP.Value.Point.Position, otherP1Next.Value.Point.Position);
                    var otherP1Pct = otherPDistance / otherLength;
                    var otherP2Pct = (otherPDistance + otherP2Distance1) / otherLength;

                    /// Add before other point
                    if (curPct < otherP1Pct || Math.Abs(curPct - otherP1Pct) < 0.001f)
                    {
                        ExtrudeSurfacesGroup.LinkSegmentPoints(curP, otherP, linkForward, vis: vis);
                        otherP1 = otherP; // Start swiping up from previous if necessary
                        break;
                    }

                    /// Add after other point
                    if (Math.Abs(curPct - otherP2Pct) < 0.001f)
                    {
                        ExtrudeSurfacesGroup.LinkSegmentPoints(curP, otherP1Next, linkForward, vis: vis);
                        otherP1 = otherP; // Start swiping up from previous if necessary
                        break;
                    }

                    /// Swipe two.
                    if (curPct > otherP2Pct)
                    {
                        otherP = otherP1Next;
                        otherPDistance += otherP2Distance1;
                    }
                    /// Add inbetween these two.
                    else
                    {
                        // Linear interpolation: percentageFin is where the current fraction falls
                        // between the edge's start and end fractions, and the clone of otherP is
                        // placed that far along the edge.
                        var vecOfOtherP = otherP1Next.Value.Point.Position - otherP.Value.Point.Position;
                        var percentageDiff = otherP2Pct - otherP1Pct;
                        var percentageFin = (curPct - otherP1Pct) / percentageDiff;
                        var spacisngAdd = vecOfOtherP * percentageFin;
                        var newOtherPoint = otherP.Value.Clone(owner, otherP.Value.Point.Position + spacisngAdd, false);
                        // The new node goes into the other segment's list right after otherP, so
                        // later edge walks pass through it.
                        var newOtherPointNode = otherP.List.AddAfter(otherP, newOtherPoint);
                        ExtrudeSurfacesGroup.LinkSegmentPoints(curP, newOtherPointNode, linkForward, vis: vis);
                        otherPDistance += Vector3.Distance(otherP.Value.Point.Position, newOtherPoint.Point.Position);
                        otherP1 = newOtherPointNode; // Start on this for effeciency
                        createdNewOtherPoint = true;
                        break;
                    }
                }
                // No wrap here: the current-side walk ends at the end of the list.
                if (curP.Next != null)
                {
                    curPDistance += Vector3.Distance(curP.Value.Point.Position, curP.Next.Value.Point.Position);
                }
                curP = curP.Next;
            }
            return createdNewOtherPoint;
        }

        /// <summary>
        /// Cuts nextSegment's edges with the plane through the first point of curSegment (see
        /// GetPointIntersectionPlane) and keeps the nearest hit by squared distance, later edges
        /// winning ties. Hits whose connecting line crosses the centre plane are skipped. With no
        /// hit, the returned fields stay null or default. Throws when nextSegment has no points.
        /// </summary>
        [AlgorithmVisualisation]
        private static ClosestInfo FindOrAddClosestPointBetweenSegments(IGCFreeOwner owner, AdjMeshSegment curSegment, AdjMeshSegment nextSegment, Vector3 center)
        {
            var vis = H.Info(nameof(FindOrAddClosestPointBetweenSegments));
            if (nextSegment.points.Count == 0)
            {
                throw new InvalidOperationException();
            }
            var closestDistance = Single.MaxValue;
            var closestPointOfIntersect = Vector3.Zero;
            var closestInfo = new ClosestInfo();
            var curSP = curSegment.points.First;
            var curSPPos = curSP.Value.Point.Position;

            VisSegmentArrows(vis, curSegment, Color.LightGreen);
            VisSegmentArrows(vis, nextSegment, Color.Gray);

            var plane = GetPointIntersectionPlane(curSP);
            VisArrowLine(vis, curSP.Value.Point.Position, curSP.Value.Point.Position + (plane.Normal * 30), Color.Yellow);

            var rayProbing = 10;

            /// Find closest intersection spot.
            foreach (var otherLine in nextSegment.GetLines())
            {
                if (MathUtils.LineSegmentIntersectsPlane(plane, otherLine.Item1.Value.Point.Position, otherLine.Item2.Value.Point.Position, out var intersect, out var closestPointType, rayProbing))
                {
                    /// Dont want any path going thro the middle close distances will be fine.
                    if (LineGoesThroughSurfaceCenterPlane(center, curSPPos, intersect))
                    {
                        continue;
                    }

                    var distanceApart = Vector3.DistanceSquared(curSPPos, intersect);
                    if (distanceApart <= closestDistance)
                    {
                        VisArrowLine(vis, otherLine.Item1.Value.Point.Position, otherLine.Item2.Value.Point.Position, Color.LightBlue);
                        VisArrowLine(vis, otherLine.Item1.Value.Point.Position, intersect, Color.Pink);
                        closestDistance = distanceApart;
                        closestInfo.closestCurPoint = curSP;
                        closestInfo.closestPointType = closestPointType;
                        closestPointOfIntersect = intersect;
                        closestInfo.closestOtherPoint = otherLine.Item1;
                    }
                }
            }

            // A hit inside an edge becomes a real point: a clone of the edge start is placed at
            // the hit, inserted after it, and made closestOtherPoint. Hits reported at an edge end
            // keep the edge start node.
            if (closestInfo.closestPointType == MathUtils.ClosestPointType.Within)
            {
                var foundPoint = closestInfo.closestOtherPoint;
                var otherLineDir = (foundPoint.Next ?? foundPoint.List.First).Value.Point.Position - foundPoint.Value.Point.Position;
                var otherLineDir0 = closestPointOfIntersect - foundPoint.Value.Point.Position;
                var linerityAlongLine = otherLineDir0.LengthSquared() / otherLineDir.LengthSquared();
                var newPoint = foundPoint.Value.Clone(owner, closestPointOfIntersect, false);
                var nextPoint = foundPoint.List.AddAfter(foundPoint, newPoint);
                closestInfo.closestOtherPoint = nextPoint;
            }

            return closestInfo;
        }

        /// <summary>
        /// Carries the result of FindOrAddClosestPointBetweenSegments into
        /// LinkSegmentsTogetherBasedOnPlaneIntersection: the current-side start node, the
        /// other-side node and how the plane met the edge.
        /// </summary>
        public class ClosestInfo
        {
            public LinkedListNode<AdjMeshPoint> closestCurPoint;

            public MathUtils.ClosestPointType closestPointType;
            public LinkedListNode<AdjMeshPoint> closestOtherPoint;
        }

        /// <summary>
        /// Starting from the nodes in closestInfo, links each current point to the nearest cut of
        /// its plane on the other segment, sliding along other edges while cuts keep getting
        /// closer. When an edge gives no closer cut, the best one found is linked: the edge start
        /// for End1, the edge end for End2, or a newly inserted point for Within. i counts settled
        /// current points, so the loop ends after one lap of curSegment.
        /// </summary>
        [AlgorithmVisualisation]
        private static void LinkSegmentsTogetherBasedOnPlaneIntersection(IGCFreeOwner owner, bool fwd, ClosestInfo closestInfo, Vector3 center, AdjMeshSegment curSegment, AdjMeshSegment nextSegment, bool turnOnVis = false)
        {
            var vis = H.Info(nameof(LinkSegmentsTogetherBasedOnPlaneIntersection));

            VisSegmentArrows(vis, curSegment, Color.LightGreen);
            VisSegmentArrows(vis, nextSegment, Color.Gray);

            var curSP = closestInfo.closestCurPoint;
            var otherSP = closestInfo.closestOtherPoint;

            LinkedListNode<AdjMeshPoint> foundPoint = null, nextPoint = null;
            var closestDistance = Single.MaxValue;
            var closestPointOfIntersect = Vector3.Zero;
            MathUtils.ClosestPointType closestPointType = 0;

            var originalOtherSP = otherSP;

            var i = 0;
            while (i < curSegment.points.Count)
            {
                // A current point that already has Next links is not relinked. Its last linked
                // other node becomes the search start, and the walk moves to the following current
                // point.
                if (curSP.Value.NextSegmentPoints.Count > 0)
                {
                    otherSP = curSP.Value.NextSegmentPoints.Last();
                    curSP = curSP.Next ?? curSP.List.First;
                    i++;
                }
                var curSPPos = curSP.Value.Point.Position;

                var plane = GetPointIntersectionPlane(curSP);

                var otherSPNext = otherSP.Next ?? otherSP.List.First;
                var t = MathUtils.LineSegmentIntersectsPlane(plane, otherSP.Value.Point.Position, otherSPNext.Value.Point.Position, out var intersect, out var closestPointType0, 10f);
                if (t)
                {
                    /// Dont want any path going thro the middle close distances will be fine.
                    if (LineGoesThroughSurfaceCenterPlane(center, curSPPos, intersect))
                    {
                        t = false;
                    }

                    else
                    {
                        VisArrowLine(vis, curSP.Value.Point.Position, curSP.Value.Point.Position + (plane.Normal * 30), Color.Yellow);
                    }
                }

                /// First point to find a intersection.
                if (foundPoint == null)
                {
                    if (t)
                    {
                        foundPoint = otherSP;
                        nextPoint = otherSPNext;
                        closestDistance = Vector3.Distance(curSPPos, intersect);
                        closestPointOfIntersect = intersect;
                        closestPointType = closestPointType0;

                        VisArrowLine(vis, foundPoint.Value.Point.Position, nextPoint.Value.Point.Position, Color.LightBlue);
                        VisArrowLine(vis, foundPoint.Value.Point.Position, intersect, Color.Pink);
                    }
                    else
                    {
                        // Before any hit, the search slides along the other segment. After a full
                        // lap, or on reaching a node that already has Prev links, it gives up on
                        // this current point and moves on with the search reset.
                        otherSP = otherSPNext;
                        if (otherSP == originalOtherSP || otherSP.Value.PrevSegmentPoints.Count > 0)
                        {
                            otherSP = originalOtherSP;
                            curSP = curSP.Next ?? curSP.List.First;
                            i++;
                        }
                    }
                }
                /// Is closer.
                else
                {
                    // closerFound stays false when the distance stopped shrinking or the edge gave
                    // no usable cut, so the best cut so far is final for this current point.
                    var closerFound = false;
                    if (t)
                    {
                        var newdis = Vector3.Distance(curSPPos, intersect);
                        if (newdis < closestDistance)
                        {
                            closerFound = true;
                            foundPoint = otherSP;
                            nextPoint = otherSPNext;
                            closestDistance = newdis;
                            closestPointOfIntersect = intersect;
                            closestPointType = closestPointType0;
                            VisArrowLine(vis, foundPoint.Value.Point.Position, nextPoint.Value.Point.Position, Color.LightBlue);
                            VisArrowLine(vis, foundPoint.Value.Point.Position, intersect, Color.Pink);
                        }
                    }
                    if (!closerFound)
                    {
                        switch (closestPointType)
                        {
                            case MathUtils.ClosestPointType.End1:
                                curSP.Value.NextSegmentPoints.Add(foundPoint);
                                foundPoint.Value.PrevSegmentPoints.Add(curSP);
                                otherSP = foundPoint;
                                break;
                            case MathUtils.ClosestPointType.End2:
                                curSP.Value.NextSegmentPoints.Add(nextPoint);
                                nextPoint.Value.PrevSegmentPoints.Add(curSP);
                                otherSP = nextPoint;
                                break;
                            case MathUtils.ClosestPointType.Within:
                                var newPoint = foundPoint.Value.Clone(owner, closestPointOfIntersect, false);
                                var nextPointNode = foundPoint.List.AddAfter(foundPoint, newPoint);
                                otherSP = nextPointNode;

                                curSP.Value.NextSegmentPoints.Add(nextPointNode);
                                nextPointNode.Value.PrevSegmentPoints.Add(curSP);
                                break;
                            default:
                                throw new InvalidOperationException();
                        }
                        VisArrowLine(vis, curSPPos, closestPointOfIntersect, Color.Red);
                        // After linking, all best-match state is reset and the next current point
                        // searches from the node just linked, so links advance around the other
                        // segment without stepping back.
                        curSP = curSP.Next ?? curSP.List.First;
                        i++;
                        foundPoint = null;
                        nextPoint = null;
                        closestDistance = Single.MaxValue;
                        closestPointOfIntersect = Vector3.Zero;
                        closestPointType = 0;

                        originalOtherSP = otherSP;
                    }
                }
            }

        }

        /// <summary>
        /// Fills gaps in curSegment's Prev links, whose targets lie in the preceding segment.
        /// </summary>
        private static bool JoinUpUnlinkedSegmentPointsGoingBackward(IGCFreeOwner owner, AdjMeshSegment curSegment, HashSet<AdjMeshPoint> processedPointCache, MethodVisualisationPoint vis)
        {
            return ExtrudeSurfacesGroup.JoinUpUnlinkedSegmentPoints(owner, curSegment, false, 
                (a) => a.Value.PrevSegmentPoints, 
                processedPointCache, vis);
        }

        /// <summary>
        /// Fills gaps in curSegment's Next links, whose targets lie in the following segment.
        /// </summary>
        private static bool JoinUpUnlinkedSegmentPointsGoingForward(IGCFreeOwner owner, AdjMeshSegment curSegment, HashSet<AdjMeshPoint> processedPointCache, MethodVisualisationPoint vis)
        {
            return ExtrudeSurfacesGroup.JoinUpUnlinkedSegmentPoints(owner, curSegment, true,
                (a) => a.Value.NextSegmentPoints,
                processedPointCache, vis);
        }

        /// <summary>
        /// Treats curSegment as a loop and fills every point that has no links in getOtherPoints.
        /// The walk starts just after the first linked point and goes once around back to it. Each
        /// run of unlinked points lies between two linked points, prePoint and scanPoint, and is
        /// mapped onto the other segment between prePoint's last link and scanPoint's first link.
        /// Returns true when any interpolated point was inserted.
        /// </summary>
        private static bool JoinUpUnlinkedSegmentPoints(IGCFreeOwner owner, AdjMeshSegment curSegment, bool linkForward, 
            Func<LinkedListNode<AdjMeshPoint>, List<LinkedListNode<AdjMeshPoint>>> getOtherPoints, HashSet<AdjMeshPoint> processed,
            MethodVisualisationPoint vis)
        {
            var createdNewPoint = false;
            processed.Clear();
            var startingPoint = curSegment.points.First;
            var targetPoint = (LinkedListNode<AdjMeshPoint>)null;
            while (startingPoint != null)
            {
                if (getOtherPoints(startingPoint).Count > 0)
                {
                    targetPoint = startingPoint;
                    break;
                }
                startingPoint = startingPoint.Next;
            }

            // Without any linked point there is nothing to measure from, so the method throws.
            if (targetPoint == null)
            {
                throw new InvalidOperationException("Check you have added use points to curve (with IDs).");
            }

            startingPoint = startingPoint.Next == null ? startingPoint.List.First : startingPoint.Next;
            while (startingPoint != null && startingPoint != targetPoint)
            {
                if (getOtherPoints(startingPoint).Count > 0)
                {
                    startingPoint = startingPoint.Next ?? startingPoint.List.First;
                    continue;
                }

                // prePoint is the linked point just before the run, since linked points are
                // skipped above. prePointDis accumulates the path length from it to each scanned
                // point.
                var prePoint = startingPoint.Previous ?? startingPoint.List.Last;
                var scanPoint = prePoint;
                var prePointDis = (float)0;
                do
                {
                    var scanPointNext = scanPoint.Next == null ? scanPoint.List.First : scanPoint.Next;
                    prePointDis += Vector3.Distance(scanPoint.Value.Point.Position, scanPointNext.Value.Point.Position);
                    scanPoint = scanPointNext;
                    if (getOtherPoints(scanPoint).Count > 0)
                    {
                        var nextInterSegmentLength = (float)0;
                        var pointBeforeStop = getOtherPoints(prePoint).Last(); // First point has already been selected previously.
                        var pointAfterStop = getOtherPoints(scanPoint).First();

                        /// Need to just go from what is already there and link inbetween points.
                        if (pointBeforeStop == pointAfterStop)
                        { 
                            // Both ends link to the same other point, so every point in the run
                            // fans into it. Passing the previous run point as insertAfter keeps
                            // that point's Next list in path order when linking backward.
                            var curP = prePoint;
                            for (var otherP = prePoint.Next ?? prePoint.List.First; otherP != null && otherP != scanPoint; otherP = otherP.Next ?? otherP.List.First)
                            {
                                ExtrudeSurfacesGroup.LinkSegmentPoints(otherP, pointAfterStop, linkForward, curP, vis);
                                curP = otherP;
                            }
                        }
                        else
                        {
                            // Measures the other-side span by following Next, with wrap, from
                            // pointBeforeStop up to pointAfterStop.
                            for (var otherP = pointBeforeStop; otherP != null && otherP != pointAfterStop; otherP = otherP.Next ?? otherP.List.First)
                            {
                                var otherPNext = otherP.Next ?? otherP.List.First;
                                nextInterSegmentLength += Vector3.Distance(otherP.Value.Point.Position, otherPNext.Value.Point.Position);
                            }

                            // Reaching a prePoint already handled in this pass ends the method
                            // early with the result so far.
                            if (processed.Contains(prePoint.Value))
                            {
                                return createdNewPoint;
                            }

                            if (ExtrudeSurfacesGroup.JoinUpInnerPointsByPercentage(owner, prePoint, scanPoint, prePointDis, pointBeforeStop, pointAfterStop, nextInterSegmentLength, linkForward, vis))
                            {
                                createdNewPoint = true;
                            }

                            processed.Add(prePoint.Value);
                        }

                        // Resume after the linked point that closed this run.
                        startingPoint = scanPoint.Next == null ? scanPoint.List.First : scanPoint.Next;
                        break;
                    }

                } while (scanPoint != null && scanPoint != prePoint);
            }
            return createdNewPoint;
        }

        /// <summary>
        /// The plane passes through surfaceCenter with its normal facing lineP1, so the test is
        /// true when the segment to lineP2 crosses that plane, meaning lineP2 lies on the far side
        /// of the centre from lineP1.
        /// </summary>
        private static bool LineGoesThroughSurfaceCenterPlane(Vector3 surfaceCenter, Vector3 lineP1, Vector3 lineP2)
        {
            var vec = surfaceCenter.DirFromTo(lineP1);
            var plane = new Plane(vec, -Vector3.Dot(surfaceCenter, vec));
            return MathUtils.LineSegmentIntersectsPlane(plane, lineP1, lineP2);
        }

        /// <summary>
        /// Gets a vector orthogonal to the line currently defined by the segment of points at in the point wrapper node argument.
        ///
        /// <summary>
        /// <param name="curPoint"></param>
        /// <returns></returns>
        private static Plane GetPointIntersectionPlane(LinkedListNode<AdjMeshPoint> curPoint)
        {
            // Neighbours wrap at both ends, treating the list as a loop. The normal is the
            // normalised sum of the incoming and outgoing directions: on a straight run it is the
            // path direction, and for unit directions at a right-angle corner it lies halfway
            // between them. D is minus the dot of the point's position with the normal, so the
            // plane contains curPoint.
            var prevPoint = curPoint.Previous;
            if (prevPoint == null)
            {
                prevPoint = curPoint.List.Last;
            }
            var nextPoint = curPoint.Next ?? curPoint.List.First;

            var curPointPos = curPoint.Value.Point.Position;
            var prevPointPos = prevPoint.Value.Point.Position;
            var nextPointPos = nextPoint.Value.Point.Position;

            var vec1Dir = prevPointPos.DirFromTo(curPointPos);
            var vec2Dir = curPointPos.DirFromTo(nextPointPos);

            var planeDir = Vector3.Normalize(vec1Dir + vec2Dir);
            var dot = Vector3.Dot(curPointPos, planeDir);

            return new Plane(planeDir, -dot);
        }

        /// <summary>
        /// Records the link on both nodes. Forward, current gets other in Next and other gets
        /// current in Prev. Backward, current gets other in Prev and is added to other's Next:
        /// appended, or placed right after insertAfter when that is given and other already has
        /// Next links. If insertAfter is not in that list, IndexOf gives -1 and current goes to the
        /// front.
        /// </summary>
        public static void LinkSegmentPoints(LinkedListNode<AdjMeshPoint> current, LinkedListNode<AdjMeshPoint> other, bool linkForward, 
            LinkedListNode<AdjMeshPoint> insertAfter = null, MethodVisualisationPoint vis = null)
        {
            if (linkForward)
            {
                current.Value.NextSegmentPoints.Add(other);
                other.Value.PrevSegmentPoints.Add(current);

            }
            else
            {
                current.Value.PrevSegmentPoints.Add(other);
                if (insertAfter == null || other.Value.NextSegmentPoints.Count == 0)
                {
                    other.Value.NextSegmentPoints.Add(current);
                }
                else
                {
                    var idx = other.Value.NextSegmentPoints.IndexOf(insertAfter);
                    other.Value.NextSegmentPoints.Insert(idx + 1, current);
                }
            }

            if (vis != null) {
                VisArrowLine(vis, current.Value.Point.Position, other.Value.Point.Position, Color.Red);
            }
        }

        #endregion

        #region Visulisation
        /// <summary>
        /// Enumerates the segment's lines only when visualisation is on; vis and brush are not read
        /// here.
        /// </summary>
        private static void VisSegment(MethodVisualisationPoint vis, AdjMeshSegment segment, Color brush)
        {
            if (VisualisationCore.On)
            {
                if (segment != null)
                {
                    segment.GetLines();
                }
            }
        }

        private static void VisSegmentArrows(MethodVisualisationPoint vis, AdjMeshSegment segment, Color brush)
        {
            if (VisualisationCore.On)
            {
                if (segment != null)
                {
                    segment.GetLines();
                }
            }
        }

        private static void VisLine(MethodVisualisationPoint vis, Vector3 origin, Vector3 arrow, Color brush)
        {
        }

        private static void VisArrowLine(MethodVisualisationPoint vis, Vector3 origin, Vector3 arrow, Color brush)
        {
            if (VisualisationCore.On)
            {
            }
        }
        #endregion

        public void PopulateBuilderOptimised(PathBuilder builder)
        {
        }
    }
}
