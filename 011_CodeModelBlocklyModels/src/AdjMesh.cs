/*
 * Turns an ordered list of point rings (segments) into triangle geometry, where each point lists
 * the nodes it connects to in the following ring. ToBuffer walks every ring and stitches it to the
 * next one with triangles, or with two triangles where a quad fits. It emits them into an
 * AdjMeshBuffer, optionally with per-face origin data and a per-edge neighbour table. ToBModel
 * stitches the same rings into a BMesh of triangles and quads instead, and collects UV seam loops
 * from points flagged as UV-island starts and from each ring's UV ranges. Render draws the
 * connection routes from the first ring and caches them until ClearRenderCache is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SandboxLib.Render;
using SandboxLib;
using CodeModel.Blockly.Models.Splines;
using Microsoft.Xna.Framework;
using SandboxLib.Cache;
using Sandbox.Visualisation;
using System.Linq;
using CodeModel._2_0;
using Ode.Model;

namespace CodeModel.Blockly.Models
{
    public class AdjMesh
    {
        private const bool CREATE_UV_SEAMS = true;
        private const bool DEBUG_REMOVE_UV_SEAM_FACES = false;
        
        public readonly PatternProcess PatternProcess;
        /// <summary>
        /// Order matters: faces are only built from a ring towards the ring after it. Each ring's
        /// points are treated as a closed loop, so the last point is stitched back to the first.
        /// </summary>
        public readonly List<AdjMeshSegment> Segments;
        /// <summary>
        /// Lazily built by Render and reused on later calls; null means it must be rebuilt.
        /// </summary>
        private List<SplineDefinition> renderRoutes;

        public AdjMesh(PatternProcess patternProcess)
        {
            this.PatternProcess = patternProcess;
            Segments = new List<AdjMeshSegment>();
        }
        /// <summary>
        /// Unweighted mean of the segment centres, so a segment with few points counts as much as a
        /// large one; e.g. two segments centred at (0,0,0) and (2,0,0) give (1,0,0).
        /// </summary>
        public Vector3 GetCenter()
        {
            Vector3 center = Vector3.Zero;
            int count = 0;
            foreach (var seg in Segments)
            {
                center += seg.GetCenter();
                count++;
            }
            center /= count;
            return center;
        }
        [AlgorithmVisualisation]
        public AdjMeshBuffer ToBuffer(bool addEdgeInfo = false, bool addFaceInfo = false, List<AdjMeshBuffer> bufferList = null)
        {
            Sandbox.Visualisation.MethodVisualisationPoint vis = Sandbox.Visualisation.Global.H.Info("ToBuffer", Color.Red, false, true);

            if(Segments.Count < 1) return null;
            
            var buffer = new AdjMeshBuffer(this, addFaceInfo);
            if (addEdgeInfo)
            {
                buffer.FaceEdgeNeighbourFaceIndices = new List<int>();
                buffer.FaceEdgeNeighbourEdgeIndices = new List<int>();
            }
            // Shared by all rings, so a point that is a top vertex for one ring's strip and a base
            // vertex for the next strip maps to one buffer vertex.
            var vertexPointToIndex = new Dictionary<AdjMeshPoint, ushort>();

            // The strip is built as a chain. The "last" pair names the newest face and the edge it
            // will share with the next face, and the "first" pair names the first face and its
            // backward edge, so the chain can be closed into a ring once the segment ends.
            int previous_firstFace_index = -1, previous_firstFace_destEdge = -1, previous_lastFace_index = -1, previous_lastFace_fromEdge = -1;

            // segment_edges holds the top edges recorded while stitching the previous ring, keyed
            // by their two points in forward order, so faces on the current ring can find their
            // neighbour across the ring. new_segment_edges collects the top edges for the next
            // ring.
            Dictionary<TopEdge, TopEdgeFaceEdgeIndicies> segment_edges = null;
            Dictionary<TopEdge, TopEdgeFaceEdgeIndicies> new_segment_edges = null;
            if (addEdgeInfo)
            {
                segment_edges = new Dictionary<TopEdge, TopEdgeFaceEdgeIndicies>();
                new_segment_edges = new Dictionary<TopEdge, TopEdgeFaceEdgeIndicies>();
            }

            for (int segIndex = 0; segIndex < Segments.Count; segIndex++)
            {
                AdjMeshSegment segment = Segments[segIndex];
                // Reset for each segment, so chaining and ring closure never link faces from two
                // different strips.
                previous_firstFace_index = -1; previous_firstFace_destEdge = -1; previous_lastFace_index = -1; previous_lastFace_fromEdge = -1;

                for (var point = segment.points.First; point != null; point = point.Next)
                {
                    // A point with several successors gets a fan of triangles (n_i, n_i+1, point).
                    // Edge 0 is the top edge, edge 1 (n_i+1–point) is shared with the next fan
                    // face, and edge 2 (point–n_i) with the previous one.
                    if (point.Value.NextSegmentPoints.Count > 1)
                    {
                        // NOTE: RadialEndDim is assumed to be >= 2
                        for (int i = 0; i < point.Value.NextSegmentPoints.Count - 1; i++)
                        {
                            var p1 = point.Value.NextSegmentPoints[i].Value;
                            var p2 = point.Value.NextSegmentPoints[i + 1].Value;
                            var p3 = point.Value;

                            var faceIndex = buffer.AddFace(p1, p2, p3, vertexPointToIndex);
                            
                            VisBuffer(buffer,vis);

                            if(addFaceInfo)
                            {
                                buffer.ExtraFaceInfo.Add(new AdjMeshFaceAdditionalInfo(segment, point));
                            }

                            if (addEdgeInfo)
                            {
                                // Only the first face of the strip sets this pair. Its edge 2
                                // stays open until the ring is closed after the loop.
                                if (previous_firstFace_index == -1)
                                {
                                    previous_firstFace_index = faceIndex; previous_firstFace_destEdge = 2;
                                }

                                // Edges 0 and 1 start unlinked and are filled in when the
                                // neighbour appears. Edge 2 points back at the previous face, or
                                // -1 if there is none.
                                buffer.FaceEdgeNeighbourFaceIndices.Add(-1);
                                buffer.FaceEdgeNeighbourFaceIndices.Add(-1);
                                buffer.FaceEdgeNeighbourFaceIndices.Add(previous_lastFace_index);
                                buffer.FaceEdgeNeighbourEdgeIndices.Add(-1);
                                buffer.FaceEdgeNeighbourEdgeIndices.Add(-1);
                                buffer.FaceEdgeNeighbourEdgeIndices.Add(previous_lastFace_fromEdge);

                                // Back-fills the previous face's forward edge so the link is
                                // stored on both sides.
                                if (previous_lastFace_index != -1)
                                {
                                    buffer.FaceEdgeNeighbourFaceIndices[((previous_lastFace_index * 3) + previous_lastFace_fromEdge)] = faceIndex;
                                    buffer.FaceEdgeNeighbourEdgeIndices[((previous_lastFace_index * 3) + previous_lastFace_fromEdge)] = 2;
                                }

                                // Dictionary.Add throws if the same forward top edge is recorded
                                // twice in one ring.
                                new_segment_edges.Add(new TopEdge(p1, p2), new TopEdgeFaceEdgeIndicies(faceIndex, 0));

                                previous_lastFace_index = faceIndex; previous_lastFace_fromEdge = 1; 
                            }
                        }

                        // A ring of a single point never reaches the wrap-around code below, so
                        // its fan is closed here with a face from the last successor back to the
                        // first. With three successors, faces (n0,n1,p) and (n1,n2,p) come from
                        // the loop and (n2,n0,p) is added here.
                        if (segment.points.Count == 1)
                        {
                            var lstPointI = point.Value.NextSegmentPoints.Count - 1;
                            var lstPoint = point.Value.NextSegmentPoints[lstPointI].Value;
                            var lstPoint2 = point.Value.NextSegmentPoints[0].Value;
                            var lstPoint3 = point.Value;
                            var lstFaceIndex = buffer.AddFace(lstPoint, lstPoint2, lstPoint3, vertexPointToIndex);
                            
                            VisBuffer(buffer,vis);

                            if(addFaceInfo)
                            {
                                buffer.ExtraFaceInfo.Add(new AdjMeshFaceAdditionalInfo(segment, point));
                            }
                            
                            if (addEdgeInfo)
                            {
                                buffer.FaceEdgeNeighbourFaceIndices.Add(-1);
                                // The closing face's edge 1 (n0–point) meets edge 2 of the first
                                // fan face, and its edge 2 meets the previous face's edge 1.
                                buffer.FaceEdgeNeighbourFaceIndices.Add(previous_firstFace_index);
                                buffer.FaceEdgeNeighbourFaceIndices.Add(previous_lastFace_index);
                                buffer.FaceEdgeNeighbourEdgeIndices.Add(-1);
                                buffer.FaceEdgeNeighbourEdgeIndices.Add(previous_firstFace_destEdge);
                                buffer.FaceEdgeNeighbourEdgeIndices.Add(previous_lastFace_fromEdge);

                                if (previous_lastFace_index != -1)
                                {
                                    buffer.FaceEdgeNeighbourFaceIndices[((previous_lastFace_index * 3) + previous_lastFace_fromEdge)] = lstFaceIndex;
                                    buffer.FaceEdgeNeighbourEdgeIndices[((previous_lastFace_index * 3) + previous_lastFace_fromEdge)] = 2;
                                    
                                }

                                if (previous_firstFace_index != -1)
                                {
                                    buffer.FaceEdgeNeighbourFaceIndices[((previous_firstFace_index * 3) + previous_firstFace_destEdge)] = lstFaceIndex;
                                    buffer.FaceEdgeNeighbourEdgeIndices[((previous_firstFace_index * 3) + previous_firstFace_destEdge)] = 1;
                                }
                                
                                new_segment_edges.Add(new TopEdge(lstPoint, lstPoint2), new TopEdgeFaceEdgeIndicies(lstFaceIndex, 0));
                                previous_lastFace_index = lstFaceIndex; previous_lastFace_fromEdge = 1;
                            }
                        }
                    }

                    // Single-point rings stop after the fan. There is no neighbouring point on the
                    // same ring to stitch to.
                    if (segment.points.Count <= 1) break;

                    // Wraps to the first node so the last point is stitched to the first and the
                    // strip forms a closed loop.
                    var nextPoint = point.Next ?? point.List.First;
                    
                    var nextPointZero = point.Value.NextSegmentPoints.LastOrDefault();
                    var nextNextPointZero = nextPoint.Value.NextSegmentPoints.FirstOrDefault();
                    // Neither point reaches the next ring, so no face spans this gap.
                    if (nextPointZero == null && nextNextPointZero == null) continue;
                    // Only one next-ring vertex is available (both points share it, or one side
                    // has none), so a single triangle (top, nextPoint, point) is built. Its edge 1
                    // lies along the current ring and its edge 0 becomes the forward edge.
                    if (nextPointZero == nextNextPointZero || nextPointZero == null || nextNextPointZero == null)
                    {
                        var p1 = (nextPointZero ?? nextNextPointZero).Value;
                        var p2 = nextPoint.Value;
                        var p3 = point.Value;

                        var faceIndex = buffer.AddFace(p1, p2, p3, vertexPointToIndex);

                        if(addFaceInfo)
                        {
                            buffer.ExtraFaceInfo.Add(new AdjMeshFaceAdditionalInfo(segment, point));
                        }
                        
                        if (addEdgeInfo)
                        {
                            if (previous_firstFace_index == -1)
                            {
                                previous_firstFace_index = faceIndex; previous_firstFace_destEdge = 2;
                            }

                            buffer.FaceEdgeNeighbourFaceIndices.Add(-1);
                            buffer.FaceEdgeNeighbourFaceIndices.Add(-1);
                            buffer.FaceEdgeNeighbourFaceIndices.Add(previous_lastFace_index);
                            buffer.FaceEdgeNeighbourEdgeIndices.Add(-1);
                            buffer.FaceEdgeNeighbourEdgeIndices.Add(-1);
                            buffer.FaceEdgeNeighbourEdgeIndices.Add(previous_lastFace_fromEdge);

                            if (previous_lastFace_index != -1)
                            {
                                buffer.FaceEdgeNeighbourFaceIndices[ ((previous_lastFace_index * 3) + previous_lastFace_fromEdge)] = faceIndex;
                                buffer.FaceEdgeNeighbourEdgeIndices[((previous_lastFace_index * 3) + previous_lastFace_fromEdge)] = 2;
                            }

                            TopEdge e;
                            TopEdgeFaceEdgeIndicies idx;
                            // The current-ring side (point→nextPoint) was stored as a top edge of
                            // the previous strip with edge index 0. Linking both ways joins the
                            // two strips across the ring.
                            if(segment_edges.TryGetValue(e = new TopEdge(p3, p2), out idx))
                            {
                                buffer.FaceEdgeNeighbourFaceIndices[((faceIndex * 3) + 1)] = idx.faceIndex;
                                buffer.FaceEdgeNeighbourEdgeIndices[((faceIndex * 3) + 1)] = idx.edgeIndex;
                                buffer.FaceEdgeNeighbourFaceIndices[((idx.faceIndex * 3) + idx.edgeIndex)] = faceIndex;
                                buffer.FaceEdgeNeighbourEdgeIndices[((idx.faceIndex * 3) + idx.edgeIndex)] = 1;
                            }

                            // This triangle's forward edge is edge 0 (top vertex–nextPoint),
                            // unlike the other faces, which pass on edge 1.
                            previous_lastFace_index = faceIndex; previous_lastFace_fromEdge = 0;
                        }
                        continue;
                    }

                    {
                        // Two distinct next-ring vertices: the quad point, last successor, first
                        // successor of nextPoint, nextPoint is split into two triangles. This
                        // first one shares edge 0 with the previous face, edge 1 with the second
                        // triangle, and edge 2 along the current ring.
                        var p1 = point.Value;
                        var p2 = nextPointZero.Value;
                        var p3 = nextPoint.Value;

                        var prev_new_face_index =
                            buffer.AddFace(p1, p2, p3, vertexPointToIndex);

                        if(addFaceInfo)
                        {
                            buffer.ExtraFaceInfo.Add(new AdjMeshFaceAdditionalInfo(segment, point));
                        }
                        
                        if (addEdgeInfo)
                        {
                            if (previous_firstFace_index == -1)
                            {
                                // Here the backward edge is edge 0 (point–top), so ring closure
                                // must target slot 0 of this face.
                                previous_firstFace_index = prev_new_face_index; previous_firstFace_destEdge = 0;
                            }

                            buffer.FaceEdgeNeighbourFaceIndices.Add(previous_lastFace_index);
                            buffer.FaceEdgeNeighbourFaceIndices.Add(-1);
                            buffer.FaceEdgeNeighbourFaceIndices.Add(-1);
                            buffer.FaceEdgeNeighbourEdgeIndices.Add(previous_lastFace_fromEdge);
                            buffer.FaceEdgeNeighbourEdgeIndices.Add(-1);
                            buffer.FaceEdgeNeighbourEdgeIndices.Add(-1);
                            if (previous_lastFace_index != -1)
                            {
                                buffer.FaceEdgeNeighbourFaceIndices[((previous_lastFace_index * 3) + previous_lastFace_fromEdge)] = prev_new_face_index;
                                buffer.FaceEdgeNeighbourEdgeIndices[((previous_lastFace_index * 3) + previous_lastFace_fromEdge)] = 0;
                            }

                            TopEdge e;
                            TopEdgeFaceEdgeIndicies idx;
                            // Same cross-ring lookup as the triangle case, but on edge 2, and the
                            // partner's slot is given edge index 2.
                            if (segment_edges.TryGetValue(e = new TopEdge(p1, p3), out idx))
                            {
                                buffer.FaceEdgeNeighbourFaceIndices[(prev_new_face_index * 3) + 2] = idx.faceIndex;
                                buffer.FaceEdgeNeighbourEdgeIndices[(prev_new_face_index * 3) + 2] = idx.edgeIndex;
                                buffer.FaceEdgeNeighbourFaceIndices[idx.faceIndex * 3 + idx.edgeIndex] = prev_new_face_index;
                                buffer.FaceEdgeNeighbourEdgeIndices[idx.faceIndex * 3 + idx.edgeIndex] = 2;
                            }

                            previous_lastFace_index = prev_new_face_index; previous_lastFace_fromEdge = 1;
                        }
                    }

                    {
                        // Second triangle of the quad. Edge 2 joins the first triangle's edge 1,
                        // edge 0 is the top edge between the two successors, and edge 1 leads to
                        // the next face.
                        var p1 = nextPointZero.Value;
                        var p2 = nextNextPointZero.Value;
                        var p3 = nextPoint.Value;

                        var faceIndex = buffer.AddFace(p1, p2, p3, vertexPointToIndex);

                        if(addFaceInfo)
                        {
                             buffer.ExtraFaceInfo.Add(new AdjMeshFaceAdditionalInfo(segment, point));
                        }
                        
                        if (addEdgeInfo)
                        {
                            buffer.FaceEdgeNeighbourFaceIndices.Add(-1);
                            buffer.FaceEdgeNeighbourFaceIndices.Add(-1);
                            buffer.FaceEdgeNeighbourFaceIndices.Add(previous_lastFace_index);
                            buffer.FaceEdgeNeighbourEdgeIndices.Add(-1);
                            buffer.FaceEdgeNeighbourEdgeIndices.Add(-1);
                            buffer.FaceEdgeNeighbourEdgeIndices.Add(previous_lastFace_fromEdge);

                            if (previous_lastFace_index != -1)
                            {
                                buffer.FaceEdgeNeighbourFaceIndices[((previous_lastFace_index * 3) + previous_lastFace_fromEdge)] = faceIndex;
                                buffer.FaceEdgeNeighbourEdgeIndices[((previous_lastFace_index * 3) + previous_lastFace_fromEdge)] = 2;
                            }

                            new_segment_edges.Add(new TopEdge(p1, p2), new TopEdgeFaceEdgeIndicies(faceIndex, 0));
                            previous_lastFace_index = faceIndex; previous_lastFace_fromEdge = 1;
                        }
                    }
                }

                if (addEdgeInfo)
                {
                    // Closes the strip into a loop by joining the last face's forward edge to the
                    // first face's backward edge. It is skipped when no face or only one face was
                    // made.
                    if (previous_lastFace_index != previous_firstFace_index)
                    {
                        buffer.FaceEdgeNeighbourFaceIndices[((previous_firstFace_index * 3) + previous_firstFace_destEdge)] = previous_lastFace_index;
                        buffer.FaceEdgeNeighbourEdgeIndices[((previous_firstFace_index * 3) + previous_firstFace_destEdge)] = previous_lastFace_fromEdge;
                        buffer.FaceEdgeNeighbourFaceIndices[((previous_lastFace_index * 3) + previous_lastFace_fromEdge)] = previous_firstFace_index;
                        buffer.FaceEdgeNeighbourEdgeIndices[((previous_lastFace_index * 3) + previous_lastFace_fromEdge)] = previous_firstFace_destEdge;
                    }

                    // Swaps the two dictionaries instead of allocating. The edges just collected
                    // become the lookup table for the next ring, and the old table is emptied for
                    // reuse.
                    var _d = segment_edges;
                    segment_edges = new_segment_edges;
                    new_segment_edges = _d;
                    new_segment_edges.Clear();
                }
            }

            return buffer;
        }

        public BMesh ToBModel(IGCFreeOwner owner, BMaterial material = null)
        {
            // Capacity estimate only: the longest ring times the number of rings, e.g. rings of 8,
            // 12 and 10 points give 12 × 3 = 36.
            int approximateFaceCount = 0;
            if (Segments.Count > 0)
            {
                var max = Int32.MinValue;
                for (int i = 0; i < Segments.Count; i++)
                {
                    var item = Segments[i];
                    if (item.points.Count > max)
                    {
                        max = item.points.Count;
                    }
                }
                approximateFaceCount = max * Segments.Count;
            }
            var bmesh = BMesh.Create(owner, PatternProcess.Name, PatternProcess, approximateFaceCount);

            if (material == null)
            {
                material = new BMaterial(PatternProcess, PatternProcess.Name);
            }

            // A lone ring has no following ring to stitch to, so it produces no faces and the
            // method returns null.
            if(Segments.Count > 1)
            {
                // Pooled containers from CacheExtensions, sized from the estimate and returned by
                // Free at the end. The vertex map gives each AdjMeshPoint one BMesh vertex across
                // all faces.
                var vertexOfMeshCache = CacheExtensions.GetDictionary<AdjMeshPoint, VertexPoint>(approximateFaceCount * 4);
                var uvSeamLoops = CacheExtensions.GetDictionary<string, List<UVSeamPointInfo>>(Segments.Count);
                var matchingUVRangesAdded = CacheExtensions.GetList<CodeModel.Blockly.Models.Splines.UVRange>(5);
                var uvRangeConnectionPoints = CacheExtensions.GetDictionary<AdjMeshPoint, BLoop>(5);

                // The last ring is skipped because faces are always built from ring i towards ring
                // i+1.
                for (int i = 0; i < Segments.Count - 1; i++)
                {
                    var curSegment = Segments[i];
                    // Range seams need UV ranges and at least two points, because a single-point
                    // ring never reaches the stitching code that fills uvRangeConnectionPoints.
                    var HasRanges = curSegment.UVRanges != null && curSegment.UVRanges.Length > 0 && curSegment.points.Count > 1;
                    uvRangeConnectionPoints.Clear();

                    // Point-based seams are only collected when both this ring and the next carry
                    // UV ranges.
                    var mayHaveUVSeam = curSegment.UVRanges != null && Segments[i+1].UVRanges != null;

                    for (var pointNode = curSegment.points.First; pointNode != null; pointNode = pointNode.Next)
                    {
                        // Connect Radial Points
                        if (pointNode.Value.NextSegmentPoints.Count > 1)
                        {
                            // NOTE: RadialEndDim is assumed to be >= 2
                            for (int j = 0; j < pointNode.Value.NextSegmentPoints.Count - 1; j++)
                            {
                                var p1 = pointNode.Value.NextSegmentPoints[j].Value;
                                var p2 = pointNode.Value.NextSegmentPoints[j+1].Value;
                                var p3 = pointNode.Value;

                                // Same fan layout as in ToBuffer. A UV-start flag on the fan's
                                // first successor attaches the face's last loop to the seams named
                                // by that point.
                                var face = AddBMeshFace(bmesh, p1, p2, p3, material, vertexOfMeshCache);

                                if (p1.Point.IsUVStart & mayHaveUVSeam)
                                {
                                    CreateNewPointsIfUVSeam(p1.Point, face.Loops.Last(), uvSeamLoops, bmesh);
                                }
                            }

                            if (curSegment.points.Count == 1)
                            {
                                var lstPointI = pointNode.Value.NextSegmentPoints.Count - 1;
                                var lstPoint = pointNode.Value.NextSegmentPoints[lstPointI].Value;
                                var lstPoint2 = pointNode.Value.NextSegmentPoints[0].Value;
                                var lstPoint3 = pointNode.Value;
                                var face = AddBMeshFace(bmesh, lstPoint, lstPoint2, lstPoint3, material, vertexOfMeshCache);

                                // NOTE: UVSeams will also be created when the segment pair is later then 0
                                if (lstPoint.Point.IsUVStart & mayHaveUVSeam)
                                {
                                    CreateNewPointsIfUVSeam(lstPoint.Point, face.Loops.Last(), uvSeamLoops, bmesh);
                                }
                            }
                        }

                        if (curSegment.points.Count <= 1) break;


                        var nextPoint = pointNode.Next ?? pointNode.List.First;
                        var nextPointZero = pointNode.Value.NextSegmentPoints.LastOrDefault();
                        var nextNextPointZero = nextPoint.Value.NextSegmentPoints.FirstOrDefault();

                        
                        // Mirrors ToBuffer: no face when neither point reaches the next ring, one
                        // triangle when only one next-ring vertex is available, otherwise a quad.
                        if (nextPointZero != null || nextNextPointZero != null)
                        {
                            // Connect Path along same segment
                            if (nextPointZero == nextNextPointZero || nextPointZero == null || nextNextPointZero == null)
                            {
                                // Triangle

                                var p1 = (nextPointZero ?? nextNextPointZero).Value;
                                var p2 = nextPoint.Value;
                                var p3 = pointNode.Value;

                                var face = AddBMeshFace(bmesh, p1, p2, p3, material, vertexOfMeshCache);
                                
                                // NOTE: UVSeams will also be created when the segment pair is later then 0
                                if (p3.Point.IsUVStart & mayHaveUVSeam)
                                {
                                    CreateNewPointsIfUVSeam(p3.Point, face.Loops.Last(), uvSeamLoops, bmesh);
                                }

                                if(HasRanges)
                                {
                                    // One loop per ring point that produced a face.
                                    // CreateSurfaceSeamsFromUVRanges later looks points up here,
                                    // and Dictionary.Add would throw if a point were added twice.
                                    uvRangeConnectionPoints.Add(p3, face.Loops[1]);
                                }
                            }
                            else
                            {
                                // Quad

                                var p1 = pointNode.Value;
                                var p2 = nextPointZero.Value;
                                var p3 = nextNextPointZero.Value;

                                // Vertices go point, last successor, first successor of nextPoint,
                                // nextPoint, so the quad runs along the next ring and back along
                                // the current one.
                                var face = AddBMeshQuadFace(bmesh, p1, p2, p3, nextPoint.Value, material, vertexOfMeshCache, i == 0, pointNode == curSegment.points.Last);
                                
                                // NOTE: UVSeams will also be created when the segment pair is later than 0
                                if (p1.Point.IsUVStart & mayHaveUVSeam)
                                {
                                    CreateNewPointsIfUVSeam(p1.Point, face.Loops[0], uvSeamLoops, bmesh);
                                }

                                if (HasRanges)
                                {
                                    uvRangeConnectionPoints.Add(p1, face.Loops[3]);
                                }
                            }
                        }
                    }
                    if(HasRanges)
                    {
                        // Runs once per ring after all its faces exist, because the range walk
                        // needs the connection loop of each visited point.
                        CreateSurfaceSeamsFromUVRanges(i, curSegment, uvRangeConnectionPoints, uvSeamLoops);
                    }
                }
                if (uvSeamLoops.Count > 0)
                {
                    // Each seam is named after its dictionary key: a UV island id, or the "Surface
                    // i Ranges" name for range seams.
                    bmesh.Seams.AddRange(uvSeamLoops.Select(s => new UVSeam(s.Key.ToString(), s.Value)));
                }

                CacheExtensions.Free(vertexOfMeshCache);
                CacheExtensions.Free(uvSeamLoops);
                CacheExtensions.Free(matchingUVRangesAdded);
                CacheExtensions.Free(uvRangeConnectionPoints);
            }

            // Also covers rings that never link to a following ring.
            if (bmesh.Faces.Count == 0)
            {
                return null;
            }

            return bmesh;
        }

        /// <summary>
        /// Walks ring curSegment and records the connection loop of every point that lies inside an
        /// open UV range. Unopened ranges wait in curSegmentMatchingRanges. An opened range moves
        /// to nextSegEndPatterns until a UV-start point names its end. The walk may wrap once past
        /// the last point to find ends that lie before the start. For example, with range start "a"
        /// and end "b" on points P0..P3, where P1 starts "a" and P3 starts "b", the loops of P1 and
        /// P2 are recorded and the walk stops at P3.
        /// </summary>
        private static void CreateSurfaceSeamsFromUVRanges(int i, AdjMeshSegment curSegment, Dictionary<AdjMeshPoint, BLoop> uvPointPairs, Dictionary<string, List<UVSeamPointInfo>> uvSeamLoops)
        {
            var rangeContPointsForSeam = new List<UVSeamPointInfo>();
            var curSegmentMatchingRanges = curSegment.UVRanges.ToList();
            var nextSegEndPatterns = new List<CodeModel.Blockly.Models.Splines.UVRange>(curSegmentMatchingRanges.Count);
            // Counts how many times the walk has run off the end of the ring, which caps it at two
            // passes.
            int chk_one_round = 0;
            var curPointNode = curSegment.points.First;
            while (true)
            {
                var curPoint = curPointNode.Value.Point;
                // - Seam generator

                // Check if new point is start of new range, if so remove old range
                if (curPoint.IsUVStart)
                {
                    // Ranges are closed before new ones open. A point that both ends one range and
                    // starts another is therefore recorded only for the new range.
                    for (int j = 0; j < nextSegEndPatterns.Count; j++)
                    {
                        if (curPoint.UVIslandStart.Contains(nextSegEndPatterns[j].end))
                        {
                            nextSegEndPatterns.RemoveAt(j);
                            j--;
                        }
                    }

                    for (int j = 0; j < curSegmentMatchingRanges.Count; j++)
                    {
                        if (curPoint.UVIslandStart.Contains(curSegmentMatchingRanges[j].start))
                        {
                            nextSegEndPatterns.Add(curSegmentMatchingRanges[j]);
                            curSegmentMatchingRanges.RemoveAt(j);
                            j--;
                        }
                    }
                }


                // Every point visited while a range is open must have an entry in uvPointPairs,
                // otherwise the indexer throws.
                if (nextSegEndPatterns.Count > 0)
                {
                    rangeContPointsForSeam.Add(new UVSeamPointInfo(uvPointPairs[curPointNode.Value], false));
                }

                curPointNode = curPointNode.Next;
                if (curPointNode == null)
                {
                    // End of the first pass: ranges whose start never appeared are dropped, and
                    // the walk restarts from the first point only if a range is still waiting for
                    // its end.
                    if (chk_one_round == 0)
                    {
                        curSegmentMatchingRanges.Clear();
                        if (nextSegEndPatterns.Count > 0)
                        {
                            curPointNode = curSegment.points.First;
                        }
                    }
                    else if(chk_one_round == 1)
                    {
                        // End of the second pass: any range still open is dropped, which ends the
                        // loop below.
                        nextSegEndPatterns.Clear();
                    }
                    chk_one_round++;
                }

                // Stops as soon as no range can open or close; if this holds at the end of the
                // first pass, the node stays null but is never read again.
                if (curSegmentMatchingRanges.Count == 0 && nextSegEndPatterns.Count == 0)
                {
                    break;
                }
            }
            if (rangeContPointsForSeam.Count > 0)
            {
                uvSeamLoops.Add("Surface " + i.ToString() + " Ranges", rangeContPointsForSeam);
            }
        }

        /// <summary>
        /// Adds the loop to the seam list of every UV island this point starts, creating the list
        /// the first time an island id is seen. Each entry also keeps whether the point is flagged
        /// as a singularity.
        /// </summary>
        private static void CreateNewPointsIfUVSeam(SplinePoint point, BLoop edgeLoop, Dictionary<string, List<UVSeamPointInfo>> mut_uvSeamLoops, BMesh mesh)
        {
            foreach (var item in point.UVIslandStart)
            {
                List<UVSeamPointInfo> list;
                if (!mut_uvSeamLoops.TryGetValue(item, out list))
                {
                    list = new List<UVSeamPointInfo>();
                    mut_uvSeamLoops.Add(item, list);
                }

                list.Add(new UVSeamPointInfo(edgeLoop, point.Flags.HasFlag(SplinePointFlags.IsSingularity)));
            }
        }

        /// <summary>
        /// Looks up or creates the BMesh vertex of each corner through the shared map, so faces
        /// that share an AdjMeshPoint share one vertex, and then adds the triangle.
        /// </summary>
        public BFace AddBMeshFace(BMesh bmesh, AdjMeshPoint p1, AdjMeshPoint p2, AdjMeshPoint p3, BMaterial mat, Dictionary<AdjMeshPoint,VertexPoint> vertexIndices)
        {
            VertexPoint vi1;
            if (!vertexIndices.TryGetValue(p1, out vi1))
            {
                vi1 = bmesh.AddVertex(p1.VertexPoint);
                vertexIndices.Add(p1, vi1);
            }

            VertexPoint vi2;
            if (!vertexIndices.TryGetValue(p2, out vi2))
            {
                vi2 = bmesh.AddVertex(p2.VertexPoint);
                vertexIndices.Add(p2, vi2);
            }

            VertexPoint vi3;
            if (!vertexIndices.TryGetValue(p3, out vi3))
            {
                vi3 = bmesh.AddVertex(p3.VertexPoint);
                vertexIndices.Add(p3, vi3);
            }

            return bmesh.AddFace(vi1, vi2, vi3, mat);
        }

        /// <summary>
        /// Same vertex reuse as AddBMeshFace, for four corners in the order given. The face is then
        /// built from the vertices plus the four side edges obtained from GetOrAddEdge.
        /// </summary>
        public BFace AddBMeshQuadFace(BMesh bmesh, AdjMeshPoint p1, AdjMeshPoint next_p2, AdjMeshPoint next_p3, AdjMeshPoint p4, BMaterial mat, Dictionary<AdjMeshPoint, VertexPoint> vertexIndices, bool isFirstSegment, bool lastSegmentFace)
        {
            VertexPoint vi1, vi2, vi3, vi4;
            byte vi1sc = 0, vi2sc = 0, vi3sc = 0, vi4sc = 0;
            if (!vertexIndices.TryGetValue(p1, out vi1))
            {
                vi1 = bmesh.AddVertex(p1.VertexPoint);
                vertexIndices.Add(p1, vi1);
            }
            else
            {
                vi1sc++; vi4sc++;
            }

            if (!vertexIndices.TryGetValue(next_p2, out vi2))
            {
                vi2 = bmesh.AddVertex(next_p2.VertexPoint);
                vertexIndices.Add(next_p2, vi2);
            }
            else
            {
                vi1sc++; vi2sc++;
            }
            if (!vertexIndices.TryGetValue(next_p3, out vi3))
            {
                vi3 = bmesh.AddVertex(next_p3.VertexPoint);
                vertexIndices.Add(next_p3, vi3);
            }
            else
            {
                vi2sc++; vi3sc++;
            }
            if (!vertexIndices.TryGetValue(p4, out vi4))
            {
                vi4 = bmesh.AddVertex(p4.VertexPoint);
                vertexIndices.Add(p4, vi4);
            }
            else
            {
                vi3sc++; vi4sc++;
            }

            var edge1 = bmesh.GetOrAddEdge(vi1, vi2);
            var edge2 = bmesh.GetOrAddEdge(vi2, vi3);
            var edge3 = bmesh.GetOrAddEdge(vi3, vi4);
            var edge4 = bmesh.GetOrAddEdge(vi4, vi1);

            return bmesh.AddFace(vi1, vi2, vi3, vi4, edge1, edge2, edge3, edge4, mat);
        }

        /// <summary>
        /// Forces the next Render call to rebuild the routes, e.g. after the segments have changed.
        /// </summary>
        public void ClearRenderCache()
        {
            renderRoutes = null;
        }

        /// <summary>
        /// Routes start from every point of the first ring only. Later rings are reached by
        /// following NextSegmentPoints, so a ring point with no predecessor is never drawn.
        /// </summary>
        public void Render(IMessageRenderer r)
        {
            if (Segments.Count > 0)
            {
                if (renderRoutes == null)
                {
                    renderRoutes = new List<SplineDefinition>();
                    for (var pointNode = this.Segments[0].points.First; pointNode != null; pointNode = pointNode.Next)
                    {
                        CreateRenderEdgeLoopRoute(pointNode, renderRoutes);
                    }
                }
                foreach (var line in renderRoutes)
                {
                    line.Render(r);
                }
            }
        }

        /// <summary>
        /// Follows one chain of single successors from startPoint and collects its spline points
        /// into a grey line. A branch point ends the current line and starts a recursive route for
        /// each successor. optFirstLinePoint carries the branch point into those routes so they
        /// stay joined to the line they split from.
        /// </summary>
        private void CreateRenderEdgeLoopRoute(LinkedListNode<AdjMeshPoint> startPoint, List<SplineDefinition> renderRoutes, SplinePoint optFirstLinePoint = null)
        {
            Color color = Color.Gray;

            var linePoints = new List<SplinePoint>();

            if(optFirstLinePoint != null)
            {
                linePoints.Add(optFirstLinePoint);
            }

            var node = startPoint;
            while (node != null)
            {
                linePoints.Add(node.Value.Point);
                // A point with no successors ends the chain. A line is only emitted if it has at
                // least two points.
                if (node.Value.NextSegmentPoints.Count == 0)
                {
                    if(linePoints.Count > 1)
                    {
                        renderRoutes.Add(SplineDefinition.CreateLine(linePoints, color));
                    }
                    return;
                }
                else if (node.Value.NextSegmentPoints.Count == 1)
                {
                    // A single successor just extends the current line.
                    node = node.Value.NextSegmentPoints[0];
                }
                else // radial
                {
                    if(linePoints.Count > 1)
                    {
                        renderRoutes.Add(SplineDefinition.CreateLine(linePoints, color));
                    }
                    foreach (var item in node.Value.NextSegmentPoints)
                    {
                        // Each branch begins at the last point of the line just emitted.
                        CreateRenderEdgeLoopRoute(item, renderRoutes, linePoints.LastOrDefault());
                    }
                    return;
                }
            }

            // Reached only if a successor node is null, which ends the chain without a terminal
            // point.
            if (linePoints.Count > 1)
            {
                renderRoutes.Add(SplineDefinition.CreateLine(linePoints, color));
            }
        }

        /// <summary>
        /// When visualisation is on, rebuilds a model from the buffer's current contents, using a
        /// temporary owner that is disposed at the end of the using block. ToBuffer calls this
        /// after each fan face, so the geometry can be shown as it grows.
        /// </summary>
        private static void VisBuffer(AdjMeshBuffer buffer, Sandbox.Visualisation.MethodVisualisationPoint vis)
        {
            if (Sandbox.Visualisation.VisualisationCore.On)
            {
                using (var owner = new GCFreeOwner())
                {
                    var model = buffer.ToModel(owner, true);
                    model.OdeType.Dispose(); // No need to keep model or shadow model
                }
            }
        }
    }
}
