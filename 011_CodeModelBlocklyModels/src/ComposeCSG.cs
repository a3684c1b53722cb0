/*
 * Applies each composition layer's boolean operation (add, subtract, or plain combine) to its
 * meshes. Every layer after the first is folded into a growing list of world meshes that starts
 * with layer 0. For each pair whose bounding boxes overlap, triangle crossings are found through a
 * spatial hash, chained into closed loops, and used to split the crossed faces into polygons. The
 * split meshes are then flood-filled into pieces bounded by those loops, and an even-odd ray test
 * against the other mesh decides whether each piece is kept, removed from the base, or flipped and
 * added. CSG data cached on the meshes is released when a run ends or fails, and an optional
 * visualisation container receives a draw callback for each stage.
 */
using CodeModel._2_0;
using CodeModel.Blockly.Models;
using CodeModel.Blockly.Models.Blocks;
using CodeModel.Blockly.Models.Compose;
using CodeModel.Updater.Diff;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Ode.Model;
using Sandbox.Utilities;
using Sandbox.Visualisation;
using Sandbox.Visualisation.Global;
using SandboxLib;
using SandboxLib.Cache;
using SandboxLib.Render;
using SandboxLib.Shapes._3D;
using SandboxLib.States;
using SandboxLib.Utilities;
using SandboxLib.Utils;
using SandboxLib.MathSpace;
using System;
using SandboxLib.Foundations;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CodeModel.Blockly.Models
{
    /// <summary>
    /// ComposeCSG has no fields of its own. Working state lives in the CSGMesh objects and in the
    /// lists passed between its methods.
    /// </summary>
    public static class ComposeCSG
    {
        /// <summary>
        /// Returns a map from each layer to the CSGMesh objects it contributes, or null when the
        /// root has no layers. Layer 0 meshes with at least one face seed layer0WorldMeshes, which
        /// then grows with every mesh or piece a later layer adds, so each layer is cut against
        /// everything before it. The status text is cleared at the end and before a failing boolean
        /// operation is rethrown.
        /// </summary>
        [AlgorithmVisualisation]
        public static Dictionary<ComposeRuntimeLayer, List<CSGMesh>> CSGLayers(IGCFreeOwner owner, CompositionLayer root, bool csgEnabled, VisualisationContainer vc)
        {
            MethodVisualisationPoint vis = H.Info("CSGLayers", Color.Green, false, true);

            Dictionary<ComposeRuntimeLayer, List<CSGMesh>> dict = new Dictionary<ComposeRuntimeLayer, List<CSGMesh>>();
            // No layers gives null, whereas a first layer without any faced mesh gives the empty
            // map a few lines below.
            if (root.Layers.Count == 0)
                return null;

            ComposeRuntimeLayer baseLayer = root.Layers[0];
            // Meshes with no faces are dropped up front, and each kept mesh is wrapped in a
            // CSGMesh tied to its layer. This list is the running set that later layers are cut
            // against, and it also receives the pieces that each boolean op creates.
            List<CSGMesh> layer0WorldMeshes = baseLayer.Meshes.Where(m => m.Faces.Count > 0).Select(m => new CSGMesh(owner, baseLayer, m)).ToList();

            if (layer0WorldMeshes.Count == 0)
                return dict;

            // The map gets a copy, so meshes later appended to layer0WorldMeshes by other layers
            // do not appear under layer 0.
            dict.Add(baseLayer, layer0WorldMeshes.ToList());

            // Tile edge for the spatial hash: the largest single extent of any layer-0 mesh's
            // world box, divided by 15 and truncated to an int. For example, a widest box of 300
            // units gives tiles of 20, so that mesh spans about 15 cells per axis.
            var TILE_SIZE = (int)(layer0WorldMeshes.Select(b => b.GetWorldAABB().GetSize().MaxComponent())
                .Max() / 15.0f);

            for (int layerI = 1; layerI < root.Layers.Count; layerI++)
            {
                // The counter is one-based over all layers, so the second of three layers reports
                // 2/3.
                BProject.Instance.DispatchStatus(string.Format("Performing Boolean Operations... {0}/{1}", layerI + 1, root.Layers.Count));
                ComposeRuntimeLayer layer = root.Layers[layerI];
                // A layer with no meshes at all gets no entry in the map, while a layer whose
                // meshes all lack faces still gets an empty entry.
                if (layer.Meshes.Count == 0)
                    continue;

                List<CSGMesh> layerBaseMeshes = layer.Meshes.Where(m => m.Faces.Count > 0).Select(m => new CSGMesh(owner, layer, m)).ToList();
                List<CSGMesh> list = new List<CSGMesh>();
                // The entry is added before processing, so pieces that CSGAddOrSubtractMeshes
                // appends to list are filed under this layer.
                dict.Add(layer, list);

                // Without a real boolean op, the layer's meshes are appended unchanged, both to
                // this layer's entry and to the running set, so later layers cut against them too.
                if (!csgEnabled || layer.booleanOp == BooleanOp.None || layer.booleanOp == BooleanOp.Combine)
                {
                    AddUserVis_ShowMeshesToCSG(owner, vc, layer0WorldMeshes, layerBaseMeshes, layer.booleanOp, "NO OP, SO COMBINED INSTEAD");
                    foreach (CSGMesh mesh in layerBaseMeshes)
                    {
                        layer0WorldMeshes.Add(mesh);
                        list.Add(mesh);
                    }
                    continue;
                }

                // Snapshot of the running set's size. Meshes and pieces appended while this layer
                // is processed are not tested against its other meshes.
                int count = layer0WorldMeshes.Count;
                for (int meshI = 0; meshI < layerBaseMeshes.Count; meshI++)
                {
                    CSGMesh mesh = layerBaseMeshes[meshI];
                    bool polyCSGApplied = false;
                    for (int baseI = 0; baseI < count; baseI++)
                    {
                        CSGMesh baseMesh = layer0WorldMeshes[baseI];
                        BoundingBox baseMeshWorldAABB = baseMesh.GetWorldAABB();
                        // The world bounding boxes are a cheap pre-test, and only overlapping
                        // pairs go through the full triangle intersection.
                        if (baseMeshWorldAABB.Intersects(mesh.GetWorldAABB()))
                        {
                            try
                            {
                                // Returns true when the pair actually crossed. As a side effect,
                                // base faces may be removed and new pieces appended to both list
                                // and layer0WorldMeshes.
                                if (CSGAddOrSubtractMeshes(owner, baseMesh, mesh, layer.booleanOp, list, layer0WorldMeshes, TILE_SIZE, 0, vc, vis))
                                {
                                    polyCSGApplied = true;
                                }
                            }
                            catch(Exception e)
                            {
                                // On failure the error is logged and reported against this layer's
                                // block with both mesh names. Cached CSG data on every running
                                // mesh is then released and the status cleared, and the same
                                // exception is rethrown with its stack intact.
                                BProject.ErrorLog_AppendLine("CSG Error: " + e.ToString());
                                BProject.Instance.DispatchError(new BlockErrorItem(mesh.Layer.GenericBlock, BlockErrorType.Error,
                                    string.Format("Boolean Operation Failed: '{0}' {1} '{2}'", baseMesh.FinalMesh.Name, BooleanOpToString(layer.booleanOp), mesh.FinalMesh.Name),
                                    "Check the mesh is valid", null));

                                foreach (CSGMesh m in layer0WorldMeshes)
                                    m.FreeAllCSGInfo();
                                BProject.Instance.DispatchStatus(null);
                                throw;
                            }
                        }
                    }

                    // Besides the add case described below, a subtracting mesh that crossed no
                    // earlier mesh has nothing to cut and is left out of both lists.
                    if (!polyCSGApplied)
                    {
                        //if the boolean op actually resulted in no change (usually because there was no intersections), and the operation is add, then just add the mesh
                        if (layer.booleanOp == BooleanOp.Add)
                        {
                            AddUserVis_ShowMeshesToCSG(owner, vc, layer0WorldMeshes, mesh.FinalMesh, layer.booleanOp, "NO INTERSECTION, SO COMBINED INSTEAD");
                            layer0WorldMeshes.Add(mesh);
                            list.Add(mesh);
                        }
                        else
                        {
                            AddUserVis_ShowMeshesToCSG(owner, vc, layer0WorldMeshes, mesh.FinalMesh, layer.booleanOp, "NO INTERSECTION, SO IGNORED");
                        }

                    }
                }
            }

            // Releases the per-mesh CSG caches once every layer is done; the meshes themselves
            // stay in the returned map.
            foreach (CSGMesh m in layer0WorldMeshes)
                m.FreeAllCSGInfo();

            BProject.Instance.DispatchStatus(null);
            // Draws every mesh of every layer, but only when a visualisation container was given.
            AddUserVis_ShowFinalMesh(owner, vc, dict);

            return dict;
        }

        /// <summary>
        /// Supplies the verb for the user-facing failure message; any op other than the three
        /// listed reads as none.
        /// </summary>
        private static string BooleanOpToString(BooleanOp op)
        {
            switch (op)
            {
                case BooleanOp.Add: return "add";
                case BooleanOp.Subtract: return "subtract";
                case BooleanOp.Combine: return "combine with";
                default: return "none";
            }
        }

        /// <summary>
        /// Cuts one base mesh and one layer mesh against each other in stages: triangle crossings,
        /// closed loops (holes), per-face split lines, face splitting, flood fill into pieces, and
        /// finally an inside/outside ray test per piece that decides what survives. recursionDepth
        /// counts restarts after sub-dividing faces that hold a whole hole. Returns false when no
        /// triangle pair crosses or when the restart limit is hit; otherwise it returns true, even
        /// if no crossing closed into a loop.
        /// </summary>
        private static bool CSGAddOrSubtractMeshes(IGCFreeOwner owner, CSGMesh baseModel, CSGMesh otherModel, BooleanOp op, List<CSGMesh> mut_layerMeshes, List<CSGMesh> mut_baseModels, int TILE_SIZE, int recursionDepth, VisualisationContainer vc, MethodVisualisationPoint vis)
        {
            Dictionary<CSGMesh, List<AdjTriIntersection>> intersections = GetTriTriIntersections(TILE_SIZE, baseModel, otherModel);
            // GetTriTriIntersections always fills both keys with lists of equal length, so this is
            // true exactly when no triangle pair crossed.
            if (intersections == null || (intersections[baseModel].Count == 0 && intersections[otherModel].Count == 0))
                return false;

            AddUserVis_ShowMeshesToCSG(owner, vc, new List<CSGMesh>() { baseModel }, otherModel.FinalMesh, op, intersections[baseModel].Count + " INTERSECTIONS");

            bool facesSubdivided = false;
            // Only meshes with at least one closed loop appear as keys, so a mesh whose crossings
            // never close is left untouched by every step below.
            Dictionary<CSGMesh, List<AdjHole>> holes = CreateHolesFromTriangleIntersections(intersections);
            AddUserVis_Holes(owner, vc, holes);

            // Split lines per mesh, keyed by face index in ascending order. This is filled only
            // for meshes where no hole sits wholly on one face.
            Dictionary<CSGMesh, SortedList<int, List<BMeshFaceSplitInfo>>> perMeshSplitInfo = new Dictionary<CSGMesh, SortedList<int, List<BMeshFaceSplitInfo>>>();
            foreach (KeyValuePair<CSGMesh, List<AdjHole>> kvp in holes)
            {
                CSGMesh mesh = kvp.Key;
                SortedList<int, List<BMeshFaceSplitInfo>> faceSplitInfo = new SortedList<int, List<BMeshFaceSplitInfo>>();
                bool hasFullyContainedHole = false;
                List<int> subdividedFaces = new List<int>();
                foreach (AdjHole hole in kvp.Value)
                {
                    // Must run before PopulateMeshFaceSplitInfo, which reads hole.VertexPoints at
                    // the same index as hole.Points.
                    hole.CreateNewSetOfVertexPoints(mesh);
                    // A true result means every point of this hole lies on one face of the mesh.
                    if (PopulateMeshFaceSplitInfo(mesh.FinalMesh, hole, faceSplitInfo))
                        hasFullyContainedHole = true;
                }

                if (hasFullyContainedHole)
                {
                    // Sub-divides every face that received split info, not just the one holding
                    // the whole hole, working from the highest face index down.
                    IList<int> faceIndicies = faceSplitInfo.Keys;
                    for (int i = faceIndicies.Count - 1; i >= 0; i--)
                    {
                        int faceI = faceIndicies[i];
                        if (!subdividedFaces.Contains(faceI))
                        {
                            mesh.SubDivideFace(faceI);
                            subdividedFaces.Add(faceI);
                        }
                    }
                    facesSubdivided = true;
                }
                else
                {
                    // Kept only for meshes without a wholly contained hole. If any mesh needed
                    // sub-division, this map is discarded by the restart below.
                    perMeshSplitInfo.Add(mesh, faceSplitInfo);
                }
            }

            //Faces that fully contain a hole are sub-divided first, then the whole process is restarted
            if (facesSubdivided)
            {
                AddUserVis_ShowMeshesToCSG(owner, vc, new List<CSGMesh>() { baseModel }, otherModel.FinalMesh, op, " FACES WITH FULLY CONTAINED HOLES, SO SUB-DIVED THOSE FACES AND RESTARTED CSG PROCESS");
                // Allows at most ten restarts: the call at depth 10 returns false instead of
                // recursing, so a pair that keeps needing sub-division is treated by CSGLayers as
                // not crossing.
                return recursionDepth < 10 && CSGAddOrSubtractMeshes(owner, baseModel, otherModel, op, mut_layerMeshes, mut_baseModels, TILE_SIZE, recursionDepth + 1, vc, vis);
            }

            // Surviving pieces of the layer mesh. They become new CSGMesh objects appended to both
            // caller lists at the end.
            List<CSGMesh> newMeshes = new List<CSGMesh>();
            // Indices of base faces that lie inside the layer mesh, gathered across all pieces and
            // removed in one pass after the loop.
            SortedSet<int> baseFacesToRemove = new SortedSet<int>();
            foreach (KeyValuePair<CSGMesh, List<AdjHole>> kvp in holes)
            {
                CSGMesh mesh = kvp.Key;
                bool isBase = mesh == baseModel;
                // Present for every key here, because reaching this point means no mesh took the
                // sub-division branch.
                SortedList<int, List<BMeshFaceSplitInfo>> faceSplitInfo = perMeshSplitInfo[mesh];
                mesh.GetEditableMesh();
                ReplaceBMeshFacesWithSplitNGons(owner, mesh, faceSplitInfo, vc);

                List<BFace> facePerMeshNotOnALine;
                List<List<int>> perMeshOriginalFaceIndicies;
                // Splits the mesh along its hole edges into connected pieces. The two out lists
                // line up with pieces by index, giving each piece's sample face and the original
                // face indices of its faces.
                List<BMesh> pieces = FloodFill(owner, mesh, kvp.Value, vc, out facePerMeshNotOnALine, out perMeshOriginalFaceIndicies);

                // Each piece is tested against the other mesh of the pair: base pieces against the
                // layer mesh, and layer pieces against the base.
                CSGMesh container = isBase ? otherModel : baseModel;
                BMeshBuffer containerBuffer = container.GetOriginalMeshBuffer();
                WorldMatrix containerWorld = container.World;
                // Rays are aimed at the world position of the centre of the container's first
                // original face, and the test runs on the container's original buffer rather than
                // its final mesh.
                WorldVec3 containerCenter = container.OriginalMesh.Faces[0].GetCenter().ToWorld(ref containerWorld);
                WorldMatrix meshWorld = mesh.World;
                for (int i = 0; i < pieces.Count; i++)
                {
                    BMesh piece = pieces[i];
                    List<int> originalFaceIndicies = perMeshOriginalFaceIndicies[i];
                    // The sample face's world-space centre stands for the whole piece. The piece
                    // counts as inside if a ray from there toward containerCenter crosses the
                    // container an odd number of times.
                    WorldVec3 testPoint = facePerMeshNotOnALine[i].GetCenter().ToWorld(ref meshWorld);
                    bool inside = RayTestIsPointInsideMesh(testPoint, containerBuffer.Builder, containerWorld, containerCenter);
                    bool keep = false;
                    // Add keeps whatever lies outside the other mesh on both sides. Subtract keeps
                    // the base outside the cutter and the cutter's part inside the base, flipped.
                    // Base pieces are never added as new meshes: keeping one just means its faces
                    // are not queued for removal.
                    switch (op)
                    {
                        case BooleanOp.Add:
                            if (isBase)
                            {
                                if (inside)
                                {
                                    // This base piece is covered by the layer mesh after the
                                    // union, so its original face indices are queued for removal.
                                    for (int j = 0; j < originalFaceIndicies.Count; j++)
                                        baseFacesToRemove.Add(originalFaceIndicies[j]);
                                    keep = false;
                                }
                                else
                                {
                                    keep = true;
                                }
                            }
                            else if (inside)
                            {
                                keep = false;
                            }
                            else
                            {
                                // The part of the layer mesh outside the base becomes a new mesh,
                                // carrying only the split-face records that refer to its own
                                // faces.
                                newMeshes.Add(new CSGMesh(owner, mesh.Layer, mesh.OriginalMesh, piece, GetRelevantSplitFaces(mesh.SplitFacesReplacements, piece)));
                                keep = true;
                            }
                            break;
                        case BooleanOp.Subtract:
                            if (isBase)
                            {
                                if (inside)
                                {
                                    // Base faces inside the cutter are cut away by queuing their
                                    // indices for removal.
                                    for (int j = 0; j < originalFaceIndicies.Count; j++)
                                        baseFacesToRemove.Add(originalFaceIndicies[j]);
                                    keep = false;
                                }
                                else
                                {
                                    keep = true;
                                }
                            }
                            else if (inside)
                            {
                                VisMesh(vis, piece);
                                // The cutter's part inside the base becomes the wall of the
                                // cavity, so its faces are flipped before it is added as a new
                                // mesh.
                                piece.FlipFaces();
                                newMeshes.Add(new CSGMesh(owner, mesh.Layer, mesh.OriginalMesh, piece, GetRelevantSplitFaces(mesh.SplitFacesReplacements, piece)));
                                VisMesh(vis, piece);
                                keep = true;
                            }
                            else
                            {
                                keep = false;
                            }
                            break;
                        default:
                            // Only Add and Subtract can arrive here, because CSGLayers sends None
                            // and Combine down its plain append path.
                            throw new NotSupportedException();
                    }

                    // keep only chooses the colour of this visualisation; the real outcome is the
                    // queued removals and newMeshes.
                    AddUserVis_RaytestInsideOutSideResults(owner, vc, op, container.OriginalMesh, piece, keep, testPoint, containerCenter);
                }
            }

            if (baseFacesToRemove.Count > 0)
            {
                BMesh editableBase = baseModel.GetEditableMesh();
                // Removing from the highest index down keeps the remaining indices valid. For {2,
                // 5}, face 5 goes first; removing 2 first would shift face 5 into slot 4.
                foreach (int faceI in baseFacesToRemove.Reverse())
                    editableBase.Faces.RemoveAt(faceI);
                editableBase.edgeBufferShouldFindActualEdges = true;
            }

            // New pieces go into the running set as well as into the layer's list, so later layers
            // cut against them too.
            for (int i = 0; i < newMeshes.Count; i++)
            {
                CSGMesh newMesh = newMeshes[i];
                mut_baseModels.Add(newMesh);
                mut_layerMeshes.Add(newMesh);
            }

            // Releases the final-mesh CSG data of every mesh that was split here, and of the base
            // too when faces were removed from it.
            foreach (KeyValuePair<CSGMesh, List<AdjHole>> kvp in holes)
            {
                if (kvp.Value.Count > 0)
                    kvp.Key.FreeFinalCSGInfo();
            }

            if (baseFacesToRemove.Count > 0)
                baseModel.FreeFinalCSGInfo();

            return true;
        }

        /// <summary>
        /// Filters a mesh's split-face record down to entries whose replacement faces include at
        /// least one face of the given piece, so each new piece carries only the records that touch
        /// it. The set comes from the pool cache and is returned there before exit.
        /// </summary>
        private static Dictionary<BFace, List<BFace>> GetRelevantSplitFaces(Dictionary<BFace, List<BFace>> splitFacesReplacements, BMesh group)
        {
            HashSet<BFace> allowedFaces = CacheExtensions.GetHashSet<BFace>(group.Faces);
            Dictionary<BFace, List<BFace>> relevant = new Dictionary<BFace, List<BFace>>();
            foreach (KeyValuePair<BFace, List<BFace>> kvp in splitFacesReplacements)
            {
                if (kvp.Value.Any(p => allowedFaces.Contains(p)))
                    relevant.Add(kvp.Key, kvp.Value);
            }
            CacheExtensions.Free(allowedFaces);
            return relevant;
        }

        /// <summary>
        /// One segment where a triangle of CSGMesh crosses a triangle of the other mesh, with both
        /// ends in CSGMesh's local space. indicieStartIndex is the triangle's first offset in the
        /// index buffer, BMeshFaceIndex is the face that triangle came from, and OtherFaceIndex is
        /// the face it crossed on the other mesh.
        /// </summary>
        public class AdjTriIntersection
        {
            public readonly CSGMesh CSGMesh;
            public readonly int indicieStartIndex;
            public readonly int BMeshFaceIndex;
            public readonly int OtherFaceIndex;

            /// <summary>
            /// Segment ends in the owning mesh's model space. Once chained into a hole, each
            /// segment's second point approximately meets the next segment's first.
            /// </summary>
            public readonly ModelLocalVec3 intersectionPoint1, intersectionPoint2;
            public AdjTriIntersection(CSGMesh csgMesh, int indicieStartIndex, int faceIndex, int otherFaceIndex, ModelLocalVec3 intersectionPoint1, ModelLocalVec3 intersectionPoint2)
            {
                this.CSGMesh = csgMesh;
                this.indicieStartIndex = indicieStartIndex;
                this.BMeshFaceIndex = faceIndex;
                this.OtherFaceIndex = otherFaceIndex;
                this.intersectionPoint1 = intersectionPoint1;
                this.intersectionPoint2 = intersectionPoint2;
            }

            /// <summary>
            /// Returns the same segment and faces with the ends swapped, so chaining can turn a
            /// segment to meet its neighbour end to end.
            /// </summary>
            public AdjTriIntersection ToReverse()
            {
                return new AdjTriIntersection(CSGMesh, indicieStartIndex, BMeshFaceIndex, OtherFaceIndex,
                    intersectionPoint2, intersectionPoint1);
            }

            public override string ToString()
            {
                return $"P1 {Vector3Ext.ToReadable(intersectionPoint1.value)}, P2 {Vector3Ext.ToReadable(intersectionPoint2.value)}";
            }
        }

        /// <summary>
        /// A run of hole points lying on one BMesh face, closed by the point where the loop leaves
        /// that face; it is the line that will split the face. pointsList wraps each point as a
        /// ClockwisePoint tied back to this line, so the face walker can jump along it.
        /// </summary>
        public class BMeshFaceSplitInfo
        {
            public readonly AdjHole hole;
            public readonly List<ClockwisePoint> pointsList;
            /// <summary>
            /// Set when the whole hole lies on this one face, in which case CSGAddOrSubtractMeshes
            /// sub-divides the face and restarts.
            /// </summary>
            public readonly bool FullyContainedOnBMeshFace;
            public VertexPoint First
            {
                get { return pointsList[0].Point; }
            }

            public VertexPoint Last
            {
                get { return pointsList.Last().Point; }
            }

            public BMeshFaceSplitInfo(AdjHole hole, List<VertexPoint> pointsList)
            {
                this.hole = hole;
                this.pointsList = pointsList.ToList(p => new ClockwisePoint(p, this));
                this.FullyContainedOnBMeshFace = false;
            }

            public BMeshFaceSplitInfo(AdjHole hole, List<VertexPoint> pointsList, bool fullyContainedOnBMeshFace)
            {
                this.hole = hole;
                this.pointsList = pointsList.ToList(p => new ClockwisePoint(p, this));
                this.FullyContainedOnBMeshFace = fullyContainedOnBMeshFace;
            }

            /// <summary>
            /// Returns the line's interior points in walking order from the given end, and the
            /// opposite end through endPoint. For points [A, B, C, D], starting from A gives B, C
            /// and end D; starting from D gives C, B and end A. A two-point line has no middle
            /// points, and any other start throws. The returned sequence is evaluated lazily over
            /// pointsList.
            /// </summary>
            public IEnumerable<ClockwisePoint> GetDistinctMiddlePointsStartingFrom(VertexPoint point, out VertexPoint endPoint)
            {
                if (point == First)
                {
                    endPoint = Last;
                    return pointsList.Skip(1).Take(pointsList.Count - 2);
                }
                if (point == Last)
                {
                    endPoint = First;
                    return pointsList.Skip(1).Take(pointsList.Count - 2).Reverse();
                }
                throw new InvalidOperationException();
            }

            public override string ToString()
            {
                return string.Format("{0} Points, FullyContainedOnBMeshFace: {1}", pointsList.Count, FullyContainedOnBMeshFace);
            }
        }

        /// <summary>
        /// A point on a face outline in walk order. It is either an original face vertex, with no
        /// Line, or an end or middle point of a split line, in which case Line names that line.
        /// </summary>
        public class ClockwisePoint
        {
            public readonly VertexPoint Point;
            public readonly BMeshFaceSplitInfo Line;

            public bool IsOriginalPoint { get { return Line == null; } }
            public bool IsIntersectionPoint { get { return Line != null; } }

            public ClockwisePoint(VertexPoint point)
            {
                this.Point = point;
                this.Line = null;
            }

            public ClockwisePoint(VertexPoint point, BMeshFaceSplitInfo line)
            {
                this.Point = point;
                this.Line = line;
            }
        }

        /// <summary>
        /// Pooled polygon built while splitting one face. Points is its outline in order, Holes
        /// holds the holes whose lines it touches, and Face is the BFace that BMeshReplaceFace
        /// creates from it.
        /// </summary>
        public class PolygonNGon : IPoolable
        {
            /// <summary>
            /// Static pool shared by every caller: Create takes from it and Free hands polygons
            /// back.
            /// </summary>
            private static GenericPool<PolygonNGon> Pool = new GenericPool<PolygonNGon>(1000);

            public readonly List<ClockwisePoint> Points;
            public readonly HashSet<AdjHole> Holes;

            public BFace Face;

            private bool isFree = false;
            public bool IsFree
            {
                get { return isFree; }
                set { isFree = value; }
            }

            private PolygonNGon()
            {
                this.Points = new List<ClockwisePoint>(4);
                this.Holes = new HashSet<AdjHole>();
            }

            /// <summary>
            /// Counts this polygon's points that also appear in otherFace.Points, ignoring any
            /// whose vertex is in excludePoints. Matching uses List.Contains on ClockwisePoint,
            /// which defines no Equals here, so it compares object identity.
            /// </summary>
            public int GetSharedPointCount(PolygonNGon otherFace, HashSet<VertexPoint> excludePoints)
            {
                int count = 0;
                for(int i = 0; i < this.Points.Count; i++)
                {
                    if(!excludePoints.Contains(this.Points[i].Point) && otherFace.Points.Contains(this.Points[i]))
                        count++;
                }
                return count;
            }

            /// <summary>
            /// Reuses a pooled polygon when the pool yields one, otherwise allocates a new one.
            /// </summary>
            public static PolygonNGon Create()
            {
                PolygonNGon face = Pool.Get();
                if (face == null)
                    face = (new PolygonNGon());

                return face;
            }

            /// <summary>
            /// Resets the polygon so no points, holes or face carry over into its next use.
            /// </summary>
            public virtual void Clear()
            {
                Points.Clear();
                Holes.Clear();
                Face = null;
            }

            /// <summary>
            /// Hands the polygon back to the shared pool; the caller must not keep using it
            /// afterwards.
            /// </summary>
            public virtual void Free()
            {
                Pool.Free(this);
            }
        }

        /// <summary>
        /// Considers a segment only if one of its ends is approximately at curPoint. It then picks
        /// the nearer end if that end is strictly closer than the best found so far, recording 1 or
        /// 2 in destConnectionPoint. For distances 0 and 4 it picks end 1; on a tie between the two
        /// ends, end 2 wins. Returns whether the best was replaced.
        /// </summary>
        private static bool UpdateClosestInfoIfCloser(ModelLocalVec3 curPoint, AdjTriIntersection connection, ref float smallestDistSq, ref AdjTriIntersection closest, ref int destConnectionPoint)
        {
            if (connection.intersectionPoint1.value.IsApprox(curPoint.value) || connection.intersectionPoint2.value.IsApprox(curPoint.value))
            {
                float distSq1 = Vector3.DistanceSquared(connection.intersectionPoint1.value, curPoint.value);
                float distSq2 = Vector3.DistanceSquared(connection.intersectionPoint2.value, curPoint.value);
                if (distSq1 < smallestDistSq && distSq1 < distSq2)
                {
                    smallestDistSq = distSq1;
                    closest = connection;
                    destConnectionPoint = 1;
                    return true;
                }
                if (distSq2 < smallestDistSq)
                {
                    smallestDistSq = distSq2;
                    closest = connection;
                    destConnectionPoint = 2;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps spatial cell hashes to triangle start offsets for a mesh placed by srtWorld. Every
        /// cell in the integer box spanned by a triangle's three corner cells lists that triangle,
        /// so a large triangle appears in many cells. Distinct cells can share a hash, which only
        /// adds extra candidates for the exact test. The map and its lists come from the pool
        /// cache.
        /// </summary>
        public static Dictionary<int, List<int>> CreateSpatialHashLookup(int TILE_SIZE, PathBuilder builder, SRTMatrix srtWorld)
        {
            Dictionary<int, List<int>> spatialToTriLookup = CacheExtensions.GetDictionary<int, List<int>>(10);
            var worldTransform = srtWorld.Transform;
            // Stride 3: each step is one triangle, and i is the offset of its first index.
            for (int i = 0; i < builder.Indicies.Count; i += 3)
            {
                ushort index0 = builder.Indicies[i + 0];
                ushort index1 = builder.Indicies[i + 1];
                ushort index2 = builder.Indicies[i + 2];

                IntVector3 pos0 = ToSpatialPosition(builder.Vertices[index0].Position.ToWorld(ref worldTransform), TILE_SIZE);
                IntVector3 pos1 = ToSpatialPosition(builder.Vertices[index1].Position.ToWorld(ref worldTransform), TILE_SIZE);
                IntVector3 pos2 = ToSpatialPosition(builder.Vertices[index2].Position.ToWorld(ref worldTransform), TILE_SIZE);

                // Compute bounding box of the tri for fast testing
                IntVector3 minCoord = IntVector3.Min(pos0, IntVector3.Min(pos1, pos2));
                IntVector3 maxCoord = IntVector3.Max(pos0, IntVector3.Max(pos1, pos2));


                for (int x = minCoord._1; x <= maxCoord._1; x++)
                {
                    for (int y = minCoord._2; y <= maxCoord._2; y++)
                    {
                        for (int z = minCoord._3; z <= maxCoord._3; z++)
                        {
                            int hash = ToSpatialHash(x, y, z);
                            List<int> tris;
                            if (!spatialToTriLookup.TryGetValue(hash, out tris))
                            {
                                tris = CacheExtensions.GetList<int>(5);
                                spatialToTriLookup.Add(hash, tris);
                            }
                            tris.Add(i);
                        }
                    }
                }
            }

            return spatialToTriLookup;
        }

        /// <summary>
        /// Cell coordinates come from dividing by the tile size, and the int cast truncates toward
        /// zero. With a tile of 20, X = 45 gives 2, while X = 5 and X = -5 both give 0.
        /// </summary>
        public static IntVector3 ToSpatialPosition(WorldVec3 position, int TILE_SIZE)
        {
            return new IntVector3((int)(position.value.X / TILE_SIZE), (int)(position.value.Y / TILE_SIZE), (int)(position.value.Z / TILE_SIZE));
        }

        /// <summary>
        /// Folds a cell's three coordinates into one key; for example, ToSpatialHash(1, 2, 3) =
        /// CombineHashCodes(35, 3) = 1152.
        /// </summary>
        public static int ToSpatialHash(int x, int y, int z)
        {
            return CombineHashCodes(CombineHashCodes(x, y), z);
        }

        /// <summary>
        /// Computes h1 * 33 XOR h2 with wrapping int arithmetic; for example, CombineHashCodes(1,
        /// 2) = 33 ^ 2 = 35.
        /// </summary>
        public static int CombineHashCodes(int h1, int h2)
        {
            return (((h1 << 5) + h1) ^ h2);
        }

        /// <summary>
        /// Finds every crossing segment between triangles of the two final meshes. Base triangles
        /// are looked up through a spatial hash built from baseMesh at TILE_SIZE, and each triangle
        /// of the other mesh tests only the base triangles listed in the cells its own cell box
        /// covers. Each hit is stored twice, once per mesh in that mesh's local space, at the same
        /// index in both lists.
        /// </summary>
        private static Dictionary<CSGMesh, List<AdjTriIntersection>> GetTriTriIntersections(int TILE_SIZE, CSGMesh baseMesh, CSGMesh otherMesh)
        {
            Dictionary<int, List<int>> spatialHashLookup = baseMesh.CreateFinalMeshSpatial(TILE_SIZE);

            BMeshBuffer baseBuffer = baseMesh.GetFinalMeshBuffer();
            BMeshBuffer otherBuffer = otherMesh.GetFinalMeshBuffer();

            List<VertexPoint> baseVertices = baseBuffer.Builder.Vertices;
            OpenList<ushort> baseIndicies = baseBuffer.Builder.Indicies;

            List<VertexPoint> otherVertices = otherBuffer.Builder.Vertices;
            OpenList<ushort> otherIndicies = otherBuffer.Builder.Indicies;

            List<AdjTriIntersection> baseIntersections = new List<AdjTriIntersection>(10);
            List<AdjTriIntersection> otherIntersections = new List<AdjTriIntersection>(10);

            var baseWorldMat = baseMesh.World;
            var otherWorldMat = otherMesh.World;
            // The inverse world matrices bring world-space crossing points back into each mesh's
            // model space.
            var baseModelMat = baseWorldMat.ToInverseWorld();
            var otherModelMat = otherWorldMat.ToInverseWorld();

            for (int otherI = 0; otherI < otherIndicies.Count; otherI += 3)
            {
                // Triangle number, used to look up which BMesh face the triangle belongs to.
                int otherFaceI = otherI / 3;
                WorldVec3 tri0 = otherVertices[otherIndicies[otherI + 0]].Position.ToWorld(ref otherWorldMat);
                WorldVec3 tri1 = otherVertices[otherIndicies[otherI + 1]].Position.ToWorld(ref otherWorldMat);
                WorldVec3 tri2 = otherVertices[otherIndicies[otherI + 2]].Position.ToWorld(ref otherWorldMat);

                IntVector3 pos0 = ToSpatialPosition(tri0, TILE_SIZE);
                IntVector3 pos1 = ToSpatialPosition(tri1, TILE_SIZE);
                IntVector3 pos2 = ToSpatialPosition(tri2, TILE_SIZE);

                // Compute bounding box of the tri for fast testing
                IntVector3 minCoord = IntVector3.Min(pos0, IntVector3.Min(pos1, pos2));
                IntVector3 maxCoord = IntVector3.Max(pos0, IntVector3.Max(pos1, pos2));

                // Per-triangle record of base triangles already matched. Only hits are added, so a
                // crossing is not stored twice when its base triangle appears in several covered
                // cells, while misses may be retested.
                HashSet<int> triCache = new HashSet<int>();

                for (int x = minCoord._1; x <= maxCoord._1; x++)
                {
                    for (int y = minCoord._2; y <= maxCoord._2; y++)
                    {
                        for (int z = minCoord._3; z <= maxCoord._3; z++)
                        {
                            int spatialI = ToSpatialHash(x, y, z);
                            List<int> baseIndiciesList;
                            if (spatialHashLookup.TryGetValue(spatialI, out baseIndiciesList))
                            {
                                for (int baseII = 0; baseII < baseIndiciesList.Count; baseII++)
                                {
                                    int baseI = baseIndiciesList[baseII];
                                    if (!triCache.Contains(baseI))
                                    {
                                        int baseFaceI = baseI / 3;
                                        WorldVec3 b0 = baseVertices[baseIndicies[baseI + 0]].Position.ToWorld(ref baseWorldMat);
                                        WorldVec3 b1 = baseVertices[baseIndicies[baseI + 1]].Position.ToWorld(ref baseWorldMat);
                                        WorldVec3 b2 = baseVertices[baseIndicies[baseI + 2]].Position.ToWorld(ref baseWorldMat);



                                        Vector3 tripIntersection1, tripIntersection2;
                                        bool coplanar;
                                        // Coplanar overlaps and crossings that collapse to a
                                        // single point are skipped, so every stored segment has
                                        // two distinct ends.
                                        if (TriTriOverlap.TriTriIntersect(b0.value, b1.value, b2.value, tri0.value, tri1.value, tri2.value, out coplanar, out tripIntersection1, out tripIntersection2) && !coplanar && !Vector3Ext.Is(tripIntersection1, tripIntersection2))
                                        {
                                            // Each record names its own triangle and face plus the
                                            // face it crossed on the other mesh, so the pair can
                                            // be traced from either side.
                                            AdjTriIntersection baseIntersection = new AdjTriIntersection(baseMesh, baseI, baseBuffer.faceBMeshFaceIndicies[baseFaceI], otherBuffer.faceBMeshFaceIndicies[otherFaceI], new WorldVec3(tripIntersection1).ToModelLocal(ref baseModelMat), new WorldVec3(tripIntersection2).ToModelLocal(ref baseModelMat));
                                            AdjTriIntersection otherIntersection = new AdjTriIntersection(otherMesh, otherI, otherBuffer.faceBMeshFaceIndicies[otherFaceI], baseBuffer.faceBMeshFaceIndicies[baseFaceI], new WorldVec3(tripIntersection1).ToModelLocal(ref otherModelMat), new WorldVec3(tripIntersection2).ToModelLocal(ref otherModelMat));

                                            baseIntersections.Add(baseIntersection);
                                            otherIntersections.Add(otherIntersection);
                                            triCache.Add(baseI);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return new Dictionary<CSGMesh, List<AdjTriIntersection>>()
            {
                { baseMesh, baseIntersections },
                { otherMesh, otherIntersections }
            };
        }

        /// <summary>
        /// Chains each mesh's crossing segments into closed loops. A loop starts from the first
        /// unused segment and is greedily grown at both ends by the nearest unused segment touching
        /// the open end, reversed with ToReverse where needed so each segment's second point meets
        /// the next one's first. Chains that AdjHole does not report as joined up are dropped, and
        /// meshes without a closed loop get no entry.
        /// </summary>
        [AlgorithmVisualisation]
        static Dictionary<CSGMesh, List<AdjHole>> CreateHolesFromTriangleIntersections(Dictionary<CSGMesh, List<AdjTriIntersection>> perMeshIntersections)
        {
            MethodVisualisationPoint vis = H.Info("CreateHolesFromTriangleIntersections", Color.Red, false, false);

            Dictionary<CSGMesh, List<AdjHole>> dict = new Dictionary<CSGMesh, List<AdjHole>>();
            foreach (KeyValuePair<CSGMesh, List<AdjTriIntersection>> kvp in perMeshIntersections)
            {
                CSGMesh mesh = kvp.Key;
                List<AdjHole> holesList = new List<AdjHole>();

                //loop over all the tri intersections, and group them each into a closed loop
                List<AdjTriIntersection> unusedPoints = new List<AdjTriIntersection>(kvp.Value.Count);
                for (int i = kvp.Value.Count - 1; i >= 0; i--) //start at end to add reversed is correct order
                    unusedPoints.Add(kvp.Value[i]);

                while (unusedPoints.Count > 0)
                {
                    AdjHole newHole = new AdjHole();
                    AdjTriIntersection start = unusedPoints.First();
                    newHole.Points.Add(start);
                    unusedPoints.RemoveAt(0);
                    bool once = true;
                    int lastConnectionPointI = -1;
                    while (once) //This loop and the one above are the same thing. It acts as a conditional goto.
                    {
                        once = false;
                        // Side 0 grows the chain at its front from the first segment's point 1;
                        // side 1 grows it at its back from the last segment's point 2.
                        for (int connectionPointI = 0; connectionPointI < 2; connectionPointI++)
                        {
                            // A side recorded as failed is not tried again in later passes of this
                            // loop.
                            if (connectionPointI == lastConnectionPointI) continue;

                            AdjTriIntersection curPoint;
                            int destConnectionPoint;
                            if (connectionPointI == 0)
                            {
                                curPoint = newHole.Points.First();
                                destConnectionPoint = 2;
                            }
                            else
                            {
                                curPoint = newHole.Points.Last();
                                destConnectionPoint = 1;
                            }

                            float smallestDistSq = float.MaxValue;
                            AdjTriIntersection closest = null;
                            int clocestPointIndex = -1;
                            int closestConnectionPointI = -1;
                            // Scans every unused segment for the end nearest the open point.
                            // clocestPointIndex records which end of the chain matched, and
                            // closestConnectionPointI records which end of the candidate.
                            for (int j = unusedPoints.Count - 1; j >= 0; j--)
                            {
                                AdjTriIntersection cur = unusedPoints[j];
                                // destConnectionPoint rules out the chain end that is not open on
                                // this side, so the front matches only through point 1 and the
                                // back only through point 2.
                                if (destConnectionPoint != 1)
                                {
                                    if (UpdateClosestInfoIfCloser(curPoint.intersectionPoint1, cur, ref smallestDistSq, ref closest, ref closestConnectionPointI))
                                        clocestPointIndex = 1;
                                }
                                if (destConnectionPoint != 2)
                                {
                                    if (UpdateClosestInfoIfCloser(curPoint.intersectionPoint2, cur, ref smallestDistSq, ref closest, ref closestConnectionPointI))
                                        clocestPointIndex = 2;
                                }
                            }

                            if (closest != null && closest != start)
                            {
                                AdjTriIntersection toInsert = null;
                                // Orientation example: with the chain ending at B, a candidate (C,
                                // B) touches with its point 2, so it is reversed to (B, C) before
                                // being appended, while a candidate (B, C) is appended as is. At
                                // the front the mirror rule applies.
                                if (clocestPointIndex == 1)
                                {
                                    if (closestConnectionPointI == 1)
                                    {
                                        toInsert = closest.ToReverse();
                                        newHole.Points.Insert(0, toInsert);
                                    }
                                    else
                                    {
                                        toInsert = closest;
                                        newHole.Points.Insert(0, toInsert);
                                    }
                                }
                                else
                                {
                                    if (closestConnectionPointI == 1)
                                    {
                                        toInsert = closest;
                                        newHole.Points.Add(toInsert);
                                    }
                                    else
                                    {
                                        toInsert = closest.ToReverse();
                                        newHole.Points.Add(toInsert);
                                    }
                                }

                                // Growing the chain sets once, which repeats the pass so both ends
                                // are tried again.
                                unusedPoints.Remove(closest);
                                once = true;
                            }

                            // Nothing has been added yet in this pass, so this side is remembered
                            // as failed and skipped from now on.
                            if (!once)
                            {
                                lastConnectionPointI = connectionPointI;
                            }
                        }
                    }

                    if (newHole.Points.Count > 0)
                    {
                        VisHole(newHole, Color.Red, vis);
                        // Open chains are discarded, and their segments, already taken out of
                        // unusedPoints, are not reused for later loops.
                        if (newHole.IsJoinedUp)
                        {
                            holesList.Add(newHole);
                        }
                    }
                }

                if (holesList.Count > 0)
                {
                    dict.Add(mesh, holesList);
                }
            }
            return dict;
        }

        /// <summary>
        /// Cuts one closed loop into per-face split lines. Consecutive loop points on the same face
        /// form a run, and each run plus the next loop point, where the loop leaves that face,
        /// becomes one BMeshFaceSplitInfo under the face's index. On the first run, points at the
        /// end of the loop on the same face are prepended, so a run that wraps past index 0 stays
        /// whole. Returns true as soon as one run covers the entire loop.
        /// </summary>
        [AlgorithmVisualisation]
        static bool PopulateMeshFaceSplitInfo(BMesh mesh, AdjHole hole, SortedList<int, List<BMeshFaceSplitInfo>> mut_bMeshFaceIntersections)
        {
            MethodVisualisationPoint vis = H.Info("PopulateMeshFaceSplitInfo", Color.Green, false, true);

            VisHole(hole, Color.LightBlue, vis);
            int i = 0;
            bool hadWrapAround = true;
            int origCount = hole.Points.Count;
            // Example with five points on faces [7, 7, 3, 3, 7]: the first run takes points 0 and
            // 1, adds point 2, then pulls point 4 to the front, giving face 7 the line [4, 0, 1,
            // 2] and lowering origCount to 4. The next run gives face 3 the line [2, 3, 4], and
            // the loop ends at i = 4.
            while (i < origCount)
            {
                int faceIndex = hole.Points[i].BMeshFaceIndex;

                List<VertexPoint> pointsForFace = new List<VertexPoint>();
                int j = i;
                do
                {
                    if (hole.Points[j].BMeshFaceIndex != faceIndex)
                        break;
                    pointsForFace.Add(hole.VertexPoints[j]);
                    j++;
                }
                while (j < hole.Points.Count && j != i);

                i = j;

                // Closes the run with the first point past it, wrapping to index 0 at the end;
                // this is skipped when the run already holds every point.
                if (pointsForFace.Count < hole.Points.Count)
                    pointsForFace.Add(hole.VertexPoints[j % hole.VertexPoints.Count]);

                // origCount drops by one for each trailing point taken here, so the main loop
                // stops before visiting those points again.
                if (hadWrapAround && pointsForFace.Count < hole.Points.Count)
                {
                    int endBMeshFaceI = hole.Points.Count - 1;
                    do
                    {
                        if (hole.Points[endBMeshFaceI].BMeshFaceIndex != faceIndex)
                            break;
                        pointsForFace.Insert(0, hole.VertexPoints[endBMeshFaceI]);
                        --origCount;
                        endBMeshFaceI--;
                    }
                    while (endBMeshFaceI >= 0 && endBMeshFaceI != i);
                }

                if (pointsForFace.Count > 0)
                {
                    List<BMeshFaceSplitInfo> BMeshFaceSplitInfo;
                    if (!mut_bMeshFaceIntersections.TryGetValue(faceIndex, out BMeshFaceSplitInfo))
                    {
                        BMeshFaceSplitInfo = new List<BMeshFaceSplitInfo>();
                        mut_bMeshFaceIntersections.Add(faceIndex, BMeshFaceSplitInfo);
                    }
                    // A run shorter than the loop is an edge-to-edge split line, while a run
                    // covering the whole loop means the hole sits inside one face.
                    if (pointsForFace.Count < hole.Points.Count)
                    {
                        BFace bmfInfo = mesh.Faces[faceIndex];
                        BMeshFaceSplitInfo.Add(new BMeshFaceSplitInfo(hole, pointsForFace));
                    }
                    else
                    {
                        BMeshFaceSplitInfo.Add(new BMeshFaceSplitInfo(hole, pointsForFace, true));
                        return true;
                    }
                }

                hadWrapAround = false;
            }

            return false;
        }

        /// <summary>
        /// Replaces every face that has split lines with the polygons those lines cut it into, and
        /// records the new faces under the original through the list GetOrAddInnerPointInfo
        /// returns. Faces are handled from the highest index down, so the RemoveAt in
        /// BMeshReplaceFace only shifts faces already replaced. clockwisePointPairs is shared
        /// across faces, so each vertex maps to one ClockwisePoint object throughout.
        /// </summary>
        private static void ReplaceBMeshFacesWithSplitNGons(IGCFreeOwner owner, CSGMesh mut_csgMesh, SortedList<int, List<BMeshFaceSplitInfo>> bMeshFaceIntersections, VisualisationContainer vc)
        {
            Dictionary<VertexPoint, ClockwisePoint> clockwisePointPairs = new Dictionary<VertexPoint, ClockwisePoint>();
            var newFaces = CacheExtensions.GetList<PolygonNGon>(5);

            BMesh mesh = mut_csgMesh.GetEditableMesh();
            IList<int> listOfFaces = bMeshFaceIntersections.Keys;
            for (int i = listOfFaces.Count - 1; i >= 0; i--)
            {
                int faceI = listOfFaces[i];
                BFace face = mesh.Faces[faceI];
                List<BMeshFaceSplitInfo> edgeSplit = bMeshFaceIntersections[faceI];

                CreateSplitTrianglesUsingSharedPoints(mut_csgMesh.World, face, edgeSplit, clockwisePointPairs, newFaces);

                List<BFace> replaceFaces = mut_csgMesh.GetOrAddInnerPointInfo(face);
                BMeshReplaceFace(mesh, faceI, newFaces, replaceFaces);

                // Once their BFace exists, the polygons go back to the pool; the list is cleared
                // for the next face and returned to the cache at the end.
                for (int j = 0; j < newFaces.Count; j++)
                    newFaces[j].Free();

                newFaces.Clear();
            }

            CacheExtensions.Free(newFaces);

            AddUserVis_MeshWithSplitFaces(owner, vc, mesh, mut_csgMesh.SplitFacesReplacements);
        }

        /// <summary>
        /// Splits one face into polygons by walking its clockwise outline. From each outline edge
        /// not yet walked, a polygon is traced forward. When it reaches an intersection point, it
        /// follows that split line's middle points to the line's other end and carries on along the
        /// outline from there, stopping on returning to its start or meeting a repeated point.
        /// Every edge walked is hashed into cache so no polygon is traced twice from the same edge.
        /// </summary>
        [AlgorithmVisualisation]
        static void CreateSplitTrianglesUsingSharedPoints(WorldMatrix world, BFace bMeshFace, List<BMeshFaceSplitInfo> fullLines, Dictionary<VertexPoint, ClockwisePoint> mut_clockwisePointPairs, List<PolygonNGon> mut_newFaces)
        {
            MethodVisualisationPoint vis = H.Info("CreateSplitTrianglesUsingSharedPoints", Color.Green, false, true);

            // Initial capacity: the face's corners plus two ends per split line.
            var result = CacheExtensions.GetList<ClockwisePoint>(bMeshFace.Loops.Count + fullLines.Count * 2);
            BuildClockwisePointList(world, bMeshFace, fullLines, mut_clockwisePointPairs, result, vis);

            // An empty outline means some line end lay on no edge, and then no polygons are
            // produced for this face.
            if (result.Count == 0)
            {
                CacheExtensions.Free(result);
                return;
            }

            HashSet<int> cache = CacheExtensions.GetHashSet<int>();
            //A fullLine connects two points on the b-mesh face. They will both have an ongoing fullLine, or both start 
            //a new fullLine, or both end a fullLine.
            //This means we can traverse the face clockwise and always know if any point we travers is inside or outside the mesh
            //(using the 'insideFace' bool), which makes it much easier to find all the possible polygons from the 
            //b-mesh face and its fullLines.
            bool prev = true;
            for (int i = 0; i < result.Count - 1; i++)
            {
                ClockwisePoint start = result[i];
                ClockwisePoint end = result[i + 1];

                if (i > 0 && start.IsIntersectionPoint)
                    prev = !prev;

                //Some intersection lines can be shared with other polygons, so the repeats just need to be ignored
                int hash = CombineHashCodes(start.GetHashCode(), end.GetHashCode());

                if (!cache.Contains(hash))
                {
                    PolygonNGon face = PolygonNGon.Create();
                    face.Points.Add(start);
                    if (start.Line?.hole != null)
                        face.Holes.Add(start.Line.hole);

                    //There are always at least two points needed for an intersection
                    int sharedPointsCount = start.IsOriginalPoint ? 1 : 0;

                    int traverseIndex = i + 1;
                    bool inIntersectionLine = false;
                    bool skipTraverseIncrease = true;

                    ClockwisePoint prevPoint = start;
                    while (result[traverseIndex] != start)
                    {
                        ClockwisePoint traversePoint = result[traverseIndex];

                        //If we have completed a circle and returned back on our point, stop
                        if (face.Points.Contains(traversePoint))
                        {
                            //even if we do break early, since only traverse the points NOT in the final polygon, 
                            //we'll still see all the mesh points
                            break;
                        }
                        face.Points.Add(traversePoint);
                        if (traversePoint.Line?.hole != null)
                            face.Holes.Add(traversePoint.Line.hole);
                        if (traversePoint.IsOriginalPoint)
                            sharedPointsCount++;

                        // At the first intersection point reached after an outline step, the walk
                        // crosses the face along that point's split line, appending its middle
                        // points in order and resuming at the line's other end in the outline.
                        if (traversePoint.IsIntersectionPoint && !inIntersectionLine)
                        {
                            VertexPoint endPoint;
                            IEnumerable<ClockwisePoint> newPolyPoints = traversePoint.Line.GetDistinctMiddlePointsStartingFrom(traversePoint.Point, out endPoint);
                            foreach (ClockwisePoint point in newPolyPoints)
                            {
                                face.Points.Add(point);
                                if (point.Line.hole != null)
                                    face.Holes.Add(point.Line.hole);
                            }

                            // The other end is found by its vertex in the outline that
                            // BuildClockwisePointList built.
                            traverseIndex = result.FindIndex(c => c.Point == endPoint);
                            inIntersectionLine = true;
                            skipTraverseIncrease = false;
                        }
                        else
                        {
                            // Otherwise the walk steps to the next outline point, wrapping to
                            // index 0, and leaves the in-line state so a later intersection point
                            // can start another crossing.
                            traverseIndex = (traverseIndex + 1) % result.Count;
                            inIntersectionLine = false;
                        }

                        cache.Add(CombineHashCodes(prevPoint.GetHashCode(), traversePoint.GetHashCode()));

                        prevPoint = traversePoint;

                        // Until the walk first follows a split line, each step also advances the
                        // outer index, so outline points swept this way are not used as later
                        // starting points.
                        if (skipTraverseIncrease)
                            i++;
                    }

                    mut_newFaces.Add(face);
                }
            }

            CacheExtensions.Free(result);
            CacheExtensions.Free(cache);
        }

        /// <summary>
        /// Builds the face outline in loop order, reusing the shared ClockwisePoint per vertex,
        /// then inserts each split line's two ends onto the outline edge they lie on. If any line
        /// end lies on no edge, the whole list is cleared and the caller produces nothing for this
        /// face.
        /// </summary>
        static void BuildClockwisePointList(WorldMatrix world, BFace bMeshFace, List<BMeshFaceSplitInfo> fullLines, Dictionary<VertexPoint, ClockwisePoint> mut_clockwisePointPairs, List<ClockwisePoint> out_clockwisePoints, MethodVisualisationPoint vis)
        {
            for (int i = 0; i < bMeshFace.Loops.Count; i++)
            {
                VertexPoint determineVertexPoint = bMeshFace.Loops[i].Vertex;
                ClockwisePoint determinedPoint;
                if (!mut_clockwisePointPairs.TryGetValue(determineVertexPoint, out determinedPoint))
                {
                    determinedPoint = new ClockwisePoint(determineVertexPoint);
                    mut_clockwisePointPairs.Add(determineVertexPoint, determinedPoint);
                }
                out_clockwisePoints.Add(determinedPoint);
            }

            VisFullLines(vis, fullLines, Color.Red);

            //Create a list with just the two endpoints from each fullLine, and then map this against the existint set of points, and then
            //insert the mini-set of points between the points that perfectly share the same line
            List<ClockwisePoint> lineEndsList = CacheExtensions.GetList<ClockwisePoint>(fullLines.Count * 2);
            for (int i = 0; i < fullLines.Count; i++)
            {
                lineEndsList.Add(fullLines[i].pointsList[0]);
                lineEndsList.Add(fullLines[i].pointsList.Last());
            }

            foreach (ClockwisePoint mPoint in lineEndsList)
                mPoint.Point.CopyBoneInfoFrom(out_clockwisePoints[0].Point);

            //Traverse the whole points set, and insert the mini-set inbetween the intersection points if there's any points from the mini-set there
            for (int i = 0; i < out_clockwisePoints.Count; i++)
            {
                IVector3 p0 = out_clockwisePoints[i].Point.Position;
                IVector3 p1 = out_clockwisePoints[(i + 1) % out_clockwisePoints.Count].Point.Position;

                // The last edge wraps back to the first point; an edge whose two ends compare
                // equal has no length to place a point on and is skipped.
                if (p0 == p1)
                    continue;

                for (int j = lineEndsList.Count - 1; j >= 0; j--)
                {
                    if (MathUtils.PointIsOnLineSegment(p0.Value, p1.Value, lineEndsList[j].Point.Position.Value))
                    {
                        // After inserting, i-- makes the next pass test the edge from p0 to the
                        // new point, so several ends on one edge end up in order along it.
                        // Example: ends at 0.7 and 0.3 of the way along A to B may first give A,
                        // E0.7, B and then A, E0.3, E0.7, B.
                        out_clockwisePoints.Insert(i + 1, lineEndsList[j]);
                        lineEndsList.RemoveAt(j);
                        i--;
                        break;
                    }
                }
            }

            //if points remain, it means they did not lie very very close to any mesh face lines, thus they must be along a face and the point is faked, so in this case clear the clockwisePoints list, and just return the bMesh face unaltered
            if (lineEndsList.Count > 0)
            {
                out_clockwisePoints.Clear();
            }

            CacheExtensions.Free(lineEndsList);
        }

        /// <summary>
        /// Removes the face at bMeshFaceIndex and adds one face per polygon, using the polygon's
        /// point order and the old face's material. Each new face is stored on its polygon and
        /// appended to mut_splitReplacements.
        /// </summary>
        static void BMeshReplaceFace(BMesh mut_mesh, int bMeshFaceIndex, List<PolygonNGon> newPolygons, List<BFace> mut_splitReplacements)
        {
            BFace oldFace = mut_mesh.Faces[bMeshFaceIndex];
            mut_mesh.Faces.RemoveAt(bMeshFaceIndex);

            List<VertexPoint> newVertexPoints = CacheExtensions.GetList<VertexPoint>(8);

            foreach (PolygonNGon face in newPolygons)
            {
                // One pooled vertex list is reused for every polygon and cleared before each one.
                newVertexPoints.Clear();
                for (int i = 0; i < face.Points.Count; i++)
                {
                    newVertexPoints.Add(face.Points[i].Point);
                }

                face.Face = mut_mesh.AddFace(newVertexPoints, oldFace.Material);
                mut_splitReplacements.Add(face.Face);
            }

            CacheExtensions.Free(newVertexPoints);
        }

        /// <summary>
        /// Splits the mesh's final faces into connected pieces. Two faces connect through a shared
        /// edge unless both ends of that edge are hole vertices. Each piece becomes a new BMesh
        /// with the source's world matrix. The out lists run parallel to the result, giving for
        /// each piece its first collected face and the indices its faces had in the source mesh.
        /// </summary>
        [AlgorithmVisualisation]
        static List<BMesh> FloodFill(IGCFreeOwner owner, CSGMesh mesh, List<AdjHole> holes, VisualisationContainer vc, out List<BFace> facePerMeshNotOnALine, out List<List<int>> perMeshOriginalFaceIndicies)
        {
            MethodVisualisationPoint vis = H.Info("FloodFill", Color.Red, false, false);

            List<BMesh> ret = new List<BMesh>();
            facePerMeshNotOnALine = new List<BFace>();
            perMeshOriginalFaceIndicies = new List<List<int>>();
            BMesh mut_mesh = mesh.FinalMesh;

            // Maps each unvisited face to its index in the source. Removing a face as it is taken
            // marks it visited, and the outer loop runs until every face belongs to a piece.
            Dictionary<BFace, int> remainingFaceToIndex = new Dictionary<BFace, int>();
            for (int i = 0; i < mut_mesh.Faces.Count; i++)
                remainingFaceToIndex.Add(mut_mesh.Faces[i], i);

            // Every vertex on any hole; an edge with both ends in this set lies on a cut line and
            // blocks the fill.
            HashSet<VertexPoint> allIntersectionPoints = new HashSet<VertexPoint>(holes.SelectMany(h => h.AllVertexPoints));
            int index = 0;
            while (remainingFaceToIndex.Count > 0)
            {
                BMesh newMesh = BMesh.Create(owner, string.Format("{0}", mut_mesh.Name), mut_mesh.PatternProcessObject, 50);
                newMesh.World = mut_mesh.World;
                ret.Add(newMesh);

                BFace sampleFace = null;
                List<int> originalIndicies = new List<int>();
                Stack<BFace> remaining = new Stack<BFace>();
                // Seeds the next piece from a face that is still unvisited.
                remaining.Push(remainingFaceToIndex.First().Key);
                while (remaining.Count > 0)
                {
                    BFace face = remaining.Pop();

                    int oldI;
                    // A face may be pushed several times through different edges, and only its
                    // first pop adds it to the piece.
                    if (remainingFaceToIndex.TryGetValue(face, out oldI))
                    {
                        newMesh.AddFace(face);
                        originalIndicies.Add(oldI);
                        remainingFaceToIndex.Remove(face);

                        foreach (BLoop edgeLoop in face.Loops)
                        {
                            if (allIntersectionPoints.Contains(edgeLoop.Edge.Vertex1) && allIntersectionPoints.Contains(edgeLoop.Edge.Vertex2))
                            {
                                VisFloodFill(vis, newMesh, edgeLoop, false);
                            }
                            else
                            {
                                VisFloodFill(vis, newMesh, edgeLoop, true);
                                // Pushes every other face sharing this edge through its radial
                                // cycle, which for a non-manifold edge can be more than one face.
                                foreach (BLoop loop in edgeLoop.Edge.RadialCycleLoops)
                                {
                                    if (loop != edgeLoop)
                                        remaining.Push(loop.ParentFace);
                                }
                            }
                        }

                        if (sampleFace == null)
                            sampleFace = face;
                    }
                }

                // sampleFace is the first face taken into this piece and supplies the point for
                // the inside test.
                facePerMeshNotOnALine.Add(sampleFace ?? newMesh.Faces[0]);
                perMeshOriginalFaceIndicies.Add(originalIndicies);
                index++;
            }

            AddUserVis_FloodFillResults(owner, vc, ret);

            return ret;
        }

        /// <summary>
        /// Even-odd test: a ray from the point toward containerMeshCenter is checked against every
        /// triangle of the container, and an odd hit count means inside. One hit gives inside; zero
        /// or two hits give outside.
        /// </summary>
        private static bool RayTestIsPointInsideMesh(WorldVec3 pointPosition, PathBuilder containerMesh, WorldMatrix containerWorld, WorldVec3 containerMeshCenter)
        {
            Vector3 rayDir = Vector3Ext.DirFromTo(pointPosition.value, containerMeshCenter.value);

            int hits = CountRayMeshIntersections(new Ray(pointPosition.value, rayDir), containerWorld, containerMesh);
            int isInside = 0;
            if (hits % 2 != 0)
                isInside++;

            return isInside >= 1;
        }

        /// <summary>
        /// Moves the ray into the mesh's model space with the inverse world matrix, transforming
        /// the position as a point and the direction as a normal, so translation does not bend the
        /// direction. It then counts every triangle for which RayIntersectsTriangle yields a
        /// distance.
        /// </summary>
        public static int CountRayMeshIntersections(Ray ray, WorldMatrix world, PathBuilder mesh)
        {
            var worldInv = Matrix.Invert(world.value);
            ray.Position = Vector3.Transform(ray.Position, worldInv);
            ray.Direction = Vector3.TransformNormal(ray.Direction, worldInv);

            int intersections = 0;
            for (int i = 0; i < mesh.Indicies.Count; i += 3)
            {
                ushort[] tri = new ushort[] { mesh.Indicies[i], mesh.Indicies[i + 1], mesh.Indicies[i + 2] };

                Vector3 v0 = mesh.Vertices[tri[0]].Position.Value;
                Vector3 v1 = mesh.Vertices[tri[1]].Position.Value;
                Vector3 v2 = mesh.Vertices[tri[2]].Position.Value;

                float? intersection;
                PolygonPicker.RayIntersectsTriangle(ref ray, ref v0, ref v1, ref v2, out intersection);
                if (intersection != null)
                {
                    intersections++;
                }
            }
            return intersections;
        }

        /// <summary>
        /// Adds one visualisation entry titled with the op and message. The base meshes are drawn
        /// as dark blue wireframe with blue bounding boxes, and the other mesh in green with a
        /// green box. Models are built at call time and captured by the draw callback. Nothing
        /// happens without a container.
        /// </summary>
        private static void AddUserVis_ShowMeshesToCSG(IGCFreeOwner owner, VisualisationContainer vc, List<CSGMesh> baseMesh, BMesh otherMesh, BooleanOp op, string message)
        {
            if (vc == null)
                return;

            List<ODEModelInstance> baseModels = baseMesh.ToList(b =>
            {
                ODEModelInstance model = b.FinalMesh.ToModel(owner, vc.UpdateRenderLock);
                model.OdeType.CalculateBoundingBox();
                return model;
            });
            ODEModelInstance otherModel = otherMesh.ToModel(owner, vc.UpdateRenderLock);
            otherModel.OdeType.CalculateBoundingBox();
            vc.Add(string.Format("Visualisation of the two meshes to '{0}': {1}", op.ToString().ToUpper(), message), (r) =>
            {
                foreach (ODEModelInstance baseModel in baseModels)
                {
                    baseModel.OdeType.Texture = BProject.darkBlueTex;
                    r.WithStates(null, null, RasterizerStates.WireFrameBias, () => baseModel.Draw(r));
                    BoundingBoxRenderer.Render(baseModel.OdeType.AABB, r.Device, TextVis.dumbBasicEffect.View, TextVis.dumbBasicEffect.Projection, baseModel.world.value, Color.Blue);
                }

                otherModel.OdeType.Texture = BProject.greenTexture;
                r.WithStates(null, null, RasterizerStates.WireFrameBias, () => otherModel.Draw(r));
                BoundingBoxRenderer.Render(otherModel.OdeType.AABB, r.Device, TextVis.dumbBasicEffect.View, TextVis.dumbBasicEffect.Projection, otherModel.world.value, Color.Green);
            });
        }

        /// <summary>
        /// Same as the overload above, but takes a list of other meshes and draws each one green.
        /// </summary>
        private static void AddUserVis_ShowMeshesToCSG(IGCFreeOwner owner, VisualisationContainer vc, List<CSGMesh> baseMesh, List<CSGMesh> otherMesh, BooleanOp op, string message)
        {
            if (vc == null)
                return;

            List<ODEModelInstance> baseModels = baseMesh.ToList(b =>
            {
                var model = b.FinalMesh.ToModel(owner, vc.UpdateRenderLock);
                model.OdeType.CalculateBoundingBox();
                return model;
            });
            List<ODEModelInstance> otherModels = otherMesh.Select(b =>
            {
                var model = b.FinalMesh.ToModel(owner, vc.UpdateRenderLock);
                model.OdeType.CalculateBoundingBox();
                return model;
            }).ToList();
            vc.Add(string.Format("Visualisation of the two meshes to '{0}': {1}", op.ToString().ToUpper(), message), (r) =>
            {
                foreach (ODEModelInstance baseModel in baseModels)
                {
                    baseModel.OdeType.Texture = BProject.darkBlueTex;
                    r.WithStates(null, null, RasterizerStates.WireFrameBias, () => baseModel.Draw(r));
                    BoundingBoxRenderer.Render(baseModel.OdeType.AABB, r.Device, TextVis.dumbBasicEffect.View, TextVis.dumbBasicEffect.Projection, baseModel.world.value, Color.Blue);
                }

                foreach (ODEModelInstance otherModel in otherModels)
                {
                    otherModel.OdeType.Texture = BProject.greenTexture;
                    r.WithStates(null, null, RasterizerStates.WireFrameBias, () => otherModel.Draw(r));
                    BoundingBoxRenderer.Render(otherModel.OdeType.AABB, r.Device, TextVis.dumbBasicEffect.View, TextVis.dumbBasicEffect.Projection, otherModel.world.value, Color.Green);
                }

            });
        }

        /// <summary>
        /// Adds one entry per hole, showing the mesh in dark blue with a white wireframe, the faces
        /// the hole crosses in orange, and each segment as a black world-space line.
        /// </summary>
        private static void AddUserVis_Holes(IGCFreeOwner owner, VisualisationContainer vc, Dictionary<CSGMesh, List<AdjHole>> outputHoles)
        {
            if (vc == null)
                return;

            foreach (KeyValuePair<CSGMesh, List<AdjHole>> kvp in outputHoles)
            {
                CSGMesh mesh = kvp.Key;
                foreach (AdjHole hole in kvp.Value)
                {
                    // The temporary face mesh belongs to a short-lived owner disposed at the end
                    // of this block, while the models drawn later are made under the caller's
                    // owner.
                    using (GCFreeOwner gecOwner = new GCFreeOwner())
                    {
                        BMesh otherVis = BMesh.Create(gecOwner, "", hole.Points.Count, 50);
                        otherVis.World = mesh.OriginalMesh.World;
                        var worldMat = mesh.World;

                        List<VertexPositionColor> lines = new List<VertexPositionColor>();

                        for (int i = 0; i < hole.Points.Count; i++)
                        {
                            BFace originalBMeshFace = mesh.FinalMesh.Faces[hole.Points[i].BMeshFaceIndex];

                            // A segment whose ends are equal would draw as nothing, so it is shown
                            // instead as a 50-unit line along the face normal.
                            if (hole.Points[i].intersectionPoint1.value == hole.Points[i].intersectionPoint2.value)
                            {
                                var originalVertices = originalBMeshFace.GetVertices();
                                Vector3 norm = Vector3Ext.GetNormal(originalVertices[0].Position.Value, originalVertices[1].Position.Value, originalVertices[2].Position.Value);

                                LineArrowVis.CreateLine(ref lines,
                                    hole.Points[i].intersectionPoint1.ToWorld(ref worldMat).value,
                                    Vector3.Transform(hole.Points[i].intersectionPoint2.value + (norm * 50), worldMat.value),
                                    Color.Black);
                            }
                            else
                            {
                                LineArrowVis.CreateLine(
                                    ref lines,
                                    hole.Points[i].intersectionPoint1.ToWorld(ref worldMat).value,
                                    hole.Points[i].intersectionPoint2.ToWorld(ref worldMat).value,
                                    Color.Black);
                            }

                            otherVis.AddFace(originalBMeshFace);
                        }

                        //Show the hole and the mesh we're cutting out it from
                        var buffer = LineArrowVis.ToBuffer(lines);
                        ODEModelInstance model = mesh.FinalMesh.ToModel(owner, vc.UpdateRenderLock);
                        ODEModelInstance triangleModel = otherVis.ToModel(owner, vc.UpdateRenderLock);

                        triangleModel.OdeType.Texture = (Texture2D)BProject.whiteTex;

                        vc.Add("Visualisation of the hole", (r) =>
                        {
                            model.OdeType.Texture = BProject.darkBlueTex;
                            model.Draw(r);

                            model.OdeType.Texture = (Texture2D)BProject.whiteTex;
                            r.WithStates(null, null, RasterizerStates.WireFrameBias, () => model.Draw(r));

                            triangleModel.OdeType.Texture = BProject.orangeTexture;
                            triangleModel.Draw(r);

                            LineArrowVis.DrawLineBuffer(r, buffer, DepthStencilState.None);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Shows the split mesh in dark blue, with a white wireframe over every face recorded as a
        /// replacement for a split face.
        /// </summary>
        private static void AddUserVis_MeshWithSplitFaces(IGCFreeOwner owner, VisualisationContainer vc, BMesh mesh, Dictionary<BFace, List<BFace>> splitFacesReplacements)
        {
            if (vc == null)
                return;

            using (GCFreeOwner gecOwner = new GCFreeOwner())
            {
                ODEModelInstance model = mesh.ToModel(owner, vc.UpdateRenderLock);
                BMesh triangleFaces = BMesh.Create(gecOwner, "", null, 50);
                triangleFaces.World = mesh.World;

                foreach (KeyValuePair<BFace, List<BFace>> kvp in splitFacesReplacements)
                {
                    foreach (BFace face in kvp.Value)
                    {
                        triangleFaces.AddFace(face);
                    }
                }

                ODEModelInstance triangleModel = triangleFaces.ToModel(owner, vc.UpdateRenderLock);

                vc.Add("Visualisation of the Split Faces", (r) =>
                {
                    model.OdeType.Texture = BProject.darkBlueTex;
                    model.Draw(r);
                    if (triangleModel != null)
                    {
                        triangleModel.OdeType.Texture = (Texture2D)BProject.whiteTex;
                        r.WithStates(null, null, RasterizerStates.WireFrameBias, () => triangleModel.Draw(r));
                    }
                });
            }
        }

        /// <summary>
        /// Adds one entry per flood-fill piece: drawn solid with culling off so both sides show,
        /// then with a white wireframe on top.
        /// </summary>
        private static void AddUserVis_FloodFillResults(IGCFreeOwner owner, VisualisationContainer vc, List<BMesh> meshes)
        {
            if (vc == null)
                return;

            foreach (BMesh result in meshes)
            {
                ODEModelInstance model = result.ToModel(owner, vc.UpdateRenderLock);

                vc.Add("Visualisation of FloodFill", (r) =>
                {
                    model.OdeType.Texture = BProject.darkBlueTex;
                    r.WithStates(null, null, RasterizerState.CullNone, () => model.Draw(r));

                    model.OdeType.Texture = (Texture2D)BProject.whiteTex;
                    r.WithStates(null, null, RasterizerStates.WireFrameBias, () => model.Draw(r));
                });
            }
        }

        /// <summary>
        /// Shows the container in dark blue and the tested piece in green if kept or red if
        /// discarded, with a black 500-unit arrow from the test point toward the container centre.
        /// Both models are built while holding UpdateRenderLock.
        /// </summary>
        private static void AddUserVis_RaytestInsideOutSideResults(IGCFreeOwner owner, VisualisationContainer vc, BooleanOp op, BMesh containerMesh, BMesh csgMesh, bool valid, WorldVec3 rayStart, WorldVec3 rayMid)
        {
            if (vc == null)
                return;

            ODEModelInstance containerModel;
            ODEModelInstance csgModel;

            lock (vc.UpdateRenderLock)
            {
                containerModel = containerMesh.ToModel(owner, vc.UpdateRenderLock);
                csgModel = csgMesh.ToModel(owner, vc.UpdateRenderLock);
            }

            Vector3 rayDir = Vector3Ext.DirFromTo(rayStart.value, rayMid.value);
            vc.Add(string.Format("Visualisation of Raytest for {0}. \nBlue = Base, Green = Keep, Red = Discard", op.ToString().ToUpper()),
                (r) =>
                {
                    containerModel.OdeType.Texture = BProject.darkBlueTex;
                    r.WithStates(null, null, RasterizerStates.WireFrameBias, () => containerModel.Draw(r));

                    csgModel.OdeType.Texture = valid ? BProject.greenTexture : BProject.redTexture;
                    r.WithStates(null, null, RasterizerStates.WireFrameBias, () => csgModel.Draw(r));

                    ((IEffectGlobalType)r).ShaderGlobal_World = Matrix.Identity;
                    // The arrow ends are world-space points, and the world matrix is set to
                    // identity just before this call so they are drawn as such.
                    LineArrowVis.RenderWithArrowHead(r, rayStart.value, rayStart.value + rayDir * 500, Color.Black);
                });
        }

        /// <summary>
        /// Draws every mesh of every layer in the final map as dark blue wireframe with its
        /// bounding box.
        /// </summary>
        private static void AddUserVis_ShowFinalMesh(IGCFreeOwner owner, VisualisationContainer vc, Dictionary<ComposeRuntimeLayer, List<CSGMesh>> csgMeshes)
        {
            if (vc == null)
                return;

            List<ODEModelInstance> baseModels = csgMeshes.SelectMany(c => c.Value).ToList(b =>
            {
                ODEModelInstance model = b.FinalMesh.ToModel(owner, vc.UpdateRenderLock);
                model.OdeType.CalculateBoundingBox();
                return model;
            });

            vc.Add("Visualisation of final CSG meshes", (r) =>
            {
                foreach (ODEModelInstance baseModel in baseModels)
                {
                    baseModel.OdeType.Texture = BProject.darkBlueTex;
                    r.WithStates(null, null, RasterizerStates.WireFrameBias, () => baseModel.Draw(r));
                    BoundingBoxRenderer.Render(baseModel.OdeType.AABB, r.Device, TextVis.dumbBasicEffect.View, TextVis.dumbBasicEffect.Projection, baseModel.world.value, Color.Blue);
                }
            });
        }

        #region Visualisation
        /// <summary>
        /// Ignores its message and returns false.
        /// </summary>
        public static bool CSGError(string message)
        {
            return false;
        }

        //These vis functions try to keep it as clear as possible when vis is disabled
        private static void VisLine(MethodVisualisationPoint vis, Vector3 origin, Vector3 arrow, Color brush)
        {
            if (!VisualisationCore.On)
                return;
        }
        private static void VisArrowLine(MethodVisualisationPoint vis, Vector3 origin, Vector3 arrow, Color brush)
        {
        }
        private static void VisIntersection(AdjTriIntersection intersection, Color brush, MethodVisualisationPoint vis)
        {
            if (!VisualisationCore.On)
                return;
            VisLine(vis, intersection.intersectionPoint1.value, intersection.intersectionPoint2.value, brush);
        }
        private static void VisIntersections(List<AdjTriIntersection> intersections, Color brush, MethodVisualisationPoint vis)
        {
        }
        private static void VisHole(AdjHole hole, Color brush, MethodVisualisationPoint vis)
        {
            if (!VisualisationCore.On)
                return;
            List<AdjTriIntersection> intersections = hole.Points.ToList();
        }
        private static void VisMesh(MethodVisualisationPoint vis, AdjMesh mesh)
        {
            if (!VisualisationCore.On)
                return;
            mesh.ClearRenderCache();
        }
        private static void VisMeshAndHole(MethodVisualisationPoint vis, AdjMesh mesh, AdjHole hole, Color brush)
        {
            if (!VisualisationCore.On)
                return;
            mesh.ClearRenderCache();
            List<AdjTriIntersection> intersections = hole.Points.ToList();
        }
        private static void VisPoints(MethodVisualisationPoint vis, IEnumerable<VertexPoint> points, Color brush, bool joinUp)
        {
            if (!VisualisationCore.On)
                return;
            List<VertexPoint> pointsList = points.ToList();
        }
        private static void VisFullLines(MethodVisualisationPoint vis, IEnumerable<BMeshFaceSplitInfo> lines, Color brush)
        {
            if (!VisualisationCore.On)
                return;
            List<BMeshFaceSplitInfo> pointsList = lines.ToList();
        }
        /// <summary>
        /// When visualisation is on, converts the mesh to a model under a temporary owner that is
        /// disposed on leaving the block.
        /// </summary>
        private static void VisMesh(MethodVisualisationPoint vis, BMesh mesh)
        {
            if (!VisualisationCore.On)
                return;
            using (GCFreeOwner owner = new GCFreeOwner())
            {
                mesh.ToModel(owner, BProject.UserSelection.UpdateRenderLock);
            }
        }
        private static void VisFaces(MethodVisualisationPoint vis, List<BFace> insideFaces, Color red)
        {
            if (!VisualisationCore.On)
                return;
            List<List<IVector3>> trisLists = insideFaces.Select(f => f.GetVertices().Select(v => v.Position).ToList()).ToList();
        }
        private static void VisFaces(MethodVisualisationPoint vis, PathBuilder mesh, HashSet<BFace> insideFaces, HashSet<BFace> outsideFaces, Vector3 p1, Vector3 p2, Color red, Color green)
        {
            if (!VisualisationCore.On)
                return;
            using (GCFreeOwner owner = new GCFreeOwner())
            {
                mesh.ToMesh(owner)?.ToModel();

                List<List<IVector3>> insideFacesVis = insideFaces.Select(f => f.GetVertices().Select(v => v.Position).ToList()).ToList();
                List<List<IVector3>> outsideFacesVis = outsideFaces.Select(f => f.GetVertices().Select(v => v.Position).ToList()).ToList();
            }
        }
        private static void VisFaceAndPoint(MethodVisualisationPoint vis, List<VertexPoint[]> triangles, VertexPoint point, Color brush)
        {
            if (!VisualisationCore.On)
                return;
        }
        private static void VisSplitFaceAndNormals(MethodVisualisationPoint vis, KeyValuePair<BFace, List<BFace>> splitFace, Vector3 faceNormal)
        {
            if (!VisualisationCore.On)
                return;
        }
        private static void VisFloodFill(MethodVisualisationPoint vis, BMesh bmesh, BLoop currentLoop, bool loopIsValid)
        {
            if (!VisualisationCore.On)
                return;
        }
        #endregion

        /// <summary>
        /// Runs queued tasks on _n dedicated background threads, each taking tasks from one shared
        /// blocking queue. Inline execution is refused, so every task runs on one of these threads,
        /// and the reported concurrency level equals the thread count.
        /// </summary>
        sealed class TwoThreadTaskScheduler : TaskScheduler, IDisposable
        {
            private Thread[] _threads;   // the dedicated threads
            private BlockingCollection<Task> _tasks =
                new BlockingCollection<Task>();  // list of tasks
            /// <summary>
            /// Number of worker threads, five here; it sizes both the thread array and
            /// MaximumConcurrencyLevel.
            /// </summary>
            private readonly int _n = 5;
            public TwoThreadTaskScheduler()
            {
                _threads = new Thread[this._n];
                for (int i = 0; i < this._n; i++)
                {
                    _threads[i] = new Thread(() =>
                    {
                        // GetConsumingEnumerable blocks while the queue is empty. It ends once
                        // CompleteAdding has been called and the queue has drained, which lets the
                        // thread exit.
                        foreach (Task t in this._tasks.GetConsumingEnumerable())
                            this.TryExecuteTask(t);
                    });
                    // Background threads do not keep the process alive on their own.
                    _threads[i].IsBackground = true;
                    _threads[i].Start();
                }
            }

            /// <summary>
            /// Each queued task goes straight onto the blocking queue for the worker threads to
            /// pick up.
            /// </summary>
            protected override void QueueTask(Task task) => _tasks.Add(task);
            /// <summary>
            /// Returning false stops any task from running inline on the calling thread.
            /// </summary>
            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => false;
            public override int MaximumConcurrencyLevel { get { return this._n; } }
            protected override IEnumerable<Task> GetScheduledTasks() => _tasks.ToArray();
            /// <summary>
            /// Stops accepting tasks, waits for each thread to finish the remaining queue, and then
            /// disposes the queue. A second call does nothing, because _threads is null by then.
            /// </summary>
            public void Dispose()
            {
                if (this._threads != null)
                {
                    this._tasks.CompleteAdding();
                    for (int i = 0; i < this._n; i++)
                    {
                        this._threads[i].Join();
                        this._threads[i] = null;
                    }
                    this._threads = null;
                    this._tasks.Dispose();
                    this._tasks = null;
                }
            }

            /// <summary>
            /// Shared instance created with the type's static fields; its worker threads start as
            /// soon as it is constructed.
            /// </summary>
            public static TwoThreadTaskScheduler Instance = new TwoThreadTaskScheduler();

        }
    }
}
