/*
 * Builds the renderable, skinned and CSG-ready geometry for one pattern layer and its nested
 * pattern layers. CreateGeometry runs the layer block's process to produce PatternInstance and its
 * rig. CreateBModel then turns that instance into a BMesh, binds its vertices to bones and
 * recurses into child layers. CreateUVMeshes splits the mesh at seams, and CreateRenderMeshes
 * wraps the CSG or original meshes in RenderMesh objects that hold GPU buffers. CSGMesh pairs an
 * original mesh with a lazily duplicated editable copy, keeps cached buffers and a spatial hash
 * that must be freed whenever faces change, and repairs texture coordinates and normals on faces
 * it has split.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Ode.Model;
using Sandbox.Visualisation;
using SandboxLib;
using SandboxLib.Cache;
using SandboxLib.MathSpace;
using SandboxLib.Render;
using SandboxLib.Utils;
using CodeModel._2_0;
using CodeModel.Blockly.Models.UV;
using CodeModel.Blockly.Models._3d;

namespace CodeModel.Blockly.Models.Compose {
    public class PatternLayer : ComposeRuntimeLayer {
        public readonly List<UVMesh> UVMeshes = new List<UVMesh>();
        public readonly List<VisualSnapPoint> UserPoints = new List<VisualSnapPoint>();
        public PatternInstance PatternInstance;
        public BMesh Mesh;

        /// <summary>
        /// Stays null unless CreateBModel was called with physics on.
        /// </summary>
        public List<BEPUphysics.Entities.Entity> PhysicsEntities;

        /// <summary>
        /// A pattern layer is its own base pattern, so a child asking its parent for
        /// BasePatternLayer gets the nearest enclosing pattern.
        /// </summary>
        public override PatternLayer BasePatternLayer => this;

        /// <summary>
        /// Depth first, with this layer yielded before the pattern layers found under each child
        /// layer in turn.
        /// </summary>
        public override IEnumerable<PatternLayer> AllPatternLayers {
            get {
                yield return this;

                foreach(var l in Layers)
                    foreach(var x in l.AllPatternLayers)
                        yield return x;
            }
        }
        /// <summary>
        /// The layer itself is skipped only when it is nested and nested patterns are excluded.
        /// Children are visited only when nested patterns are included, so a nested layer called
        /// with false yields nothing.
        /// </summary>
        public override IEnumerable<PatternLayer> AllSelectableLayers(bool includeNestedPatterns) {
            if(includeNestedPatterns || !IsNestedPattern)
                yield return this;

            if(includeNestedPatterns)
                foreach(var l in Layers)
                    foreach(var x in l.AllSelectableLayers(includeNestedPatterns))
                        yield return x;
        }

        /// <summary>
        /// Only the direct parent is checked; a pattern under a non-pattern layer counts as not
        /// nested.
        /// </summary>
        public bool IsNestedPattern => Parent is PatternLayer;
        /// <summary>Since nested patterns are allowed, a pattern can be a child of others.<para/>This method returns the pattern at the root of possible <see cref="PatternLayer"/> parents recursively.</summary>
        public PatternLayer NestedPatternRoot {
            get {
                PatternLayer root = this;
                // The walk stops at the first parent that is not a PatternLayer. For an unnested
                // layer the loop never runs and the layer itself is returned.
                while(root.Parent is PatternLayer pp)
                    root = pp;
                return root;
            }
        }

        /// <summary>
        /// Returns null when there is no mesh. Otherwise it looks for the CSG entry in the parent
        /// composition whose OriginalMesh is this Mesh and returns its FinalMesh, falling back to
        /// Mesh when the parent is not a CompositionLayer, has no entry for this layer, or no entry
        /// matches.
        /// </summary>
        public BMesh MeshOrCSGMesh => Mesh == null ? null : (Parent as CompositionLayer)?.
            CSGMeshes.LookupOrDefault(this)?.
            FirstOrDefault(i => i.OriginalMesh == Mesh)?.
            FinalMesh ?? Mesh;

        public PatternLayer(ComposeLayerBlock block) : base(block) { }

        public override void CreateGeometry(ComposeOptions parentOptions) {
            //free then clear layers that may have been created in last frame
            if(Layers.Count > 0) {
                foreach(var l in Layers) l.FreeMembers();
                Layers.Clear();
            }

            // The layer block is cast to a PatternExtrudeProcessVarBlock, whose process receives
            // this layer and the combined options; PatternInstance.rig is read right after Run.
            var p = Block.layer?.GetBlock() as PatternExtrudeProcessVarBlock;
            CombinedOptions = Layer_Options.CombineWithParent(parentOptions);

            p.process.Run(Block, this, options: CombinedOptions);

            //update rig with changes 
            rig = PatternInstance.rig;

            var rigTag = Block.layer.GetTagName();

            // Recomputes World from the block now that the rig reflects the new geometry.
            SetModelWorld();
        }

        public override void CreateBModel(SRTMatrix parentWorld, ComposeOptions parentOptions, bool csgEnabled, bool physicsOn, VisualisationContainer vc) {
            // Every output of a previous build is reset here, so calling this again rebuilds the
            // mesh rather than adding to it.
            Mesh = null;
            Meshes.Clear();
            UVMeshes.Clear();
            PhysicsEntities = null;
            // This layer's World composed with the parent's world; child layers receive it as
            // their parent world below.
            CombinedWorld = World.Add(parentWorld);

            CombinedOptions = Layer_Options.CombineWithParent(parentOptions);

            ModelRigBone[] bones = null;
            var weights = Vector4.Zero;
            // Vertices need a bone even when the rig has none. A nested pattern gives every vertex
            // the last bone of its root pattern's rig at full weight; an unnested pattern creates
            // a virtual bone at the origin. When the rig already has bones, bones stays null and
            // the vertex bindings are not rewritten here.
            if(rig.AllBones.Count == 0) {
                if(IsNestedPattern) {
                    var lastNBone = NestedPatternRoot.rig.AllBones.Last();
                    bones = new[] { lastNBone, null, null, null };
                    weights = new Vector4(1, 0, 0, 0);
                }
                else {
                    rig.SetBone(Vector3.Zero, rig.GetFreePrefixedName(bonePrefix + "_virtBone"), true);
                    bones = rig.CurrentBones;
                    weights = rig.CurrentBoneWeights;
                }
            }

            //set model world before updating bmodel so it can know what its final world position is.
            rig.SetWorld(CombinedWorld);
            // The model can be null, in which case no mesh is added, but physics and child layers
            // are still built.
            var bmodel = PatternInstance.ToBModel(this);
            Mesh = bmodel;
            if(bmodel != null) {
                // Faces are flipped before normals are calculated, so the normals follow the
                // flipped winding.
                if(CombinedOptions != null && CombinedOptions.IsFlipFaceWindingOrder) {
                    bmodel.FlipFaces();
                }
                bmodel.CalculateNormals();
                bmodel.World = new SRTContainer(this.CombinedWorld);
                bmodel.LowPoly = CombinedOptions.UseFlatShading;

                if(bones != null) {
                    // Each vertex gets four bone slots, with a null bone giving a null OdeBone.
                    // The blend weights are read, one component is set and the vector is assigned
                    // back as a whole. In the nested case the bones {rootLast, null, null, null}
                    // with weights (1,0,0,0) bind each vertex fully to the root's last bone.
                    foreach(var p in bmodel.Vertices) {
                        for(var x = 0; x < 4; x++) {
                            p.Bones[x] = bones[x]?.OdeBone;
                            var blendWeights = p.BlendWeights.ToNumerics(); blendWeights[x] = weights.ToNumerics()[x]; p.BlendWeights = blendWeights;
                        }
                    }
                }

                Meshes.Add(bmodel);
            }

            if(physicsOn) {
                // Bodies come from the pattern instance, not from the BMesh built above.
                PhysicsEntities = PatternInstance.CreateBEPUPhysicsBodies();
            }

            // Children inherit this layer's combined world and options, and their meshes are
            // appended, so Meshes ends up holding the whole subtree's meshes.
            foreach(var l in Layers) {
                l.CreateBModel(CombinedWorld, CombinedOptions, csgEnabled, physicsOn, vc);
                Meshes.AddRange(l.Meshes);
            }
        }
        /// <summary>
        /// UVMeshes is cleared only in CreateBModel, so that must run before this method or entries
        /// accumulate. Seam splitting happens when UVs are available or flat shading is on, and
        /// flat shading also recalculates flat normals on each split piece. Otherwise one UVMesh
        /// wraps the whole mesh.
        /// </summary>
        public override void CreateUVMeshes(bool uvIsAvailable, VisualisationContainer vc = null) {
            if(Mesh != null) {
                var useFlatShading = CombinedOptions?.UseFlatShading ?? false;
                if(uvIsAvailable | useFlatShading) {
                    var splitSeamMeshes =
                        Mesh.SplitAtSeams(this, BProject.VisUVSeamsMeshes ? vc : null);
                    foreach(var bm in splitSeamMeshes) {
                        if(useFlatShading)
                            bm.CalculateFlatNormals();
                        UVMeshes.Add(new UVMesh(this, bm));
                    }
                }
                else {
                    UVMeshes.Add(new UVMesh(this, this.Mesh));
                }
            }

            foreach(var l in Layers)
                l.CreateUVMeshes(uvIsAvailable, vc);
        }

        public override LinkedModelContext CreateLinkedModelContext() {
            // Depends on CreateRenderMeshes having filled renderMeshes; with none, no context is
            // created.
            if(renderMeshes.Count == 0) {
                return null;
            }

            LinkedModelContext root = new LinkedModelContext();
            var linkedModel = new LinkedModel(this);
            linkedModel.renderMeshes.AddRange(this.renderMeshes);
            root.ActiveModels.Add(linkedModel);
            return root;
        }

        /// <summary>
        /// Prefers the final CSG meshes registered for this layer in a parent CompositionLayer, and
        /// uses the layer's own Meshes when the parent is not a composition or has no entry for it.
        /// </summary>
        List<BMesh> GetCSGorOriginalMeshes() {
            if(Parent == null || !(Parent is CompositionLayer)) {
                return Meshes;
            }
            List<CSGMesh> csgMeshes;
            if((Parent as CompositionLayer).CSGMeshes.TryGetValue(this, out csgMeshes)) {
                return csgMeshes.Select(c => c.FinalMesh).ToList();
            }
            return Meshes;
        }

        /// <summary>
        /// Surface points of this and every nested pattern instance are transformed in place by the
        /// matrix. The transform is then added to the LayerTransform of each bone in this layer's
        /// rig, and the bone's world is reset from it.
        /// </summary>
        public void ApplyTransformToSelfAndDescendants(ref SRTMatrix transform) {
            var m = transform.TransformMat;
            foreach(var pl in AllPatternLayers) {
                foreach(var item in pl.PatternInstance.SurfaceGroups)
                    for(int si = 0; si < item.Surfaces.Count; si++) {
                        var surface = item.Surfaces[si];
                        for(var i = 0; i < surface.Points.Count; i++)
                            surface.Points[i].MutateTransform(ref m);
                    }
            }

            //transform all rig bones too
            foreach(var b in rig.EveryBone) {
                b.LayerTransform.Addi(transform);
                b.SetWorld(ref b.LayerTransform);
            }
        }

        /// <summary>
        /// Passes the request to the parent unchanged; nothing is updated at this level.
        /// </summary>
        public override void BubbleUpUpdateCSGMeshSplitFaceMaterials() {
            Parent?.BubbleUpUpdateCSGMeshSplitFaceMaterials();
        }

        /// <summary>
        /// Unlike the CSG material update, this propagates down into the child layers.
        /// </summary>
        public override void BubbleUpReverseInterpolateSplitFaceTexCoords() {
            foreach(var l in Layers)
                l.BubbleUpReverseInterpolateSplitFaceTexCoords();
        }

        /// <summary>
        /// Does nothing for pattern layers.
        /// </summary>
        public override void RecreatePhysicsIfExist(SRTMatrix deltaWorld) {
        }

        /// <summary>
        /// Finds the nearest pattern above this layer, or null when the parent is not a
        /// ComposeRuntimeLayer. The guard keeps this layer from ever being passed as its own parent
        /// pattern.
        /// </summary>
        public override void SetModelWorld(Vector3? scaleMod = null, Vector3? transMod = null) {
            var parentPattern = (Parent as ComposeRuntimeLayer)?.BasePatternLayer;
            if(parentPattern == this)
                parentPattern = null;
            World = ScaleRotateMoveInstance(Block, this, parentPattern, false, scaleMod, transMod);
        }

        public override void UpdateWorldFromBlocks() {
            InternalUpdateWorldFromBlocks();
            // Skip(1) drops this layer, which AllPatternLayers always yields first, so every
            // nested pattern layer takes this layer's combined world.
            foreach(var pl in AllPatternLayers.Skip(1))
                pl.CombinedWorld = CombinedWorld;
        }

        public override void CreateRenderMeshes() {
            // Rebuilt from the CSG final meshes when they exist, else from the layer's meshes,
            // with one RenderMesh per mesh.
            renderMeshes.Clear();
            var meshes = GetCSGorOriginalMeshes();
            foreach(var bMesh in meshes) {
                RenderMesh index = new RenderMesh(bMesh);
                renderMeshes.Add(index);
            }
        }
    }

    /// <summary>
    /// Captures the mesh's world container at construction. Edge and seam buffers exist only if
    /// their project flags were on at that moment; they stay null otherwise and, being readonly,
    /// need a new RenderMesh to change.
    /// </summary>
    public class RenderMesh : IDisposable {
        public readonly BMesh bMesh;
        public List<ODEMesh> odeMeshes;

        public readonly SRTContainer world;

        public readonly VertexBuffer edgeBuffer;
        public readonly VertexBuffer seamBuffer;

        public RenderMesh(BMesh bMesh) {
            this.bMesh = bMesh;
            world = bMesh.World;

            if(BProject.ShowContours) {
                edgeBuffer = bMesh.CreateEdgeBuffer(BProject.UserSelection.UpdateRenderLock);
            }
            if(BProject.ShowUVSeams) {
                seamBuffer = bMesh.CreateSeamBuffer(BProject.UserSelection.UpdateRenderLock);
            }
        }
        /// <summary>
        /// Previous ODE meshes are disposed before being replaced, so calling this repeatedly
        /// releases the old ones.
        /// </summary>
        public void CreateOdeMeshes(IGCFreeOwner owner) {
            if(odeMeshes != null)
                foreach(var item in odeMeshes)
                    item.Dispose();
            odeMeshes = bMesh.ToMeshes(owner, BProject.UserSelection.UpdateRenderLock, BProject.UserSelection.UVIsAvailable);
        }

        /// <summary>
        /// Null-conditional calls cover buffers that were never created because their display flag
        /// was off.
        /// </summary>
        public void Dispose() {
            edgeBuffer?.Dispose();
            seamBuffer?.Dispose();
            if(odeMeshes != null)
                foreach(var item in odeMeshes)
                    item.Dispose();
        }
    }

    public class CSGMesh {
        public readonly IGCFreeOwner Owner;
        public readonly ComposeRuntimeLayer Layer;
        public readonly BMesh OriginalMesh;
        /// <summary>The <see cref="BMeshBuffer"/> instance of <see cref="OriginalMesh"/>.<para/>Local coordinates</summary>
        private BMeshBuffer OriginalMeshBuffer;
        private BMesh EditableMesh;
        /// <summary>The <see cref="BMeshBuffer"/> instance of <see cref="EditableMesh"/> or, if it doesn't exist <see cref="OriginalMesh"/>.<para/>Local coordinates</summary>
        private BMeshBuffer FinalMeshBuffer;
        /// <summary>Spatial hashing for the <see cref="FinalMesh"/><para/>Local coordinates</summary>
        private Dictionary<int, List<int>> FinalMeshSpatial;

        /// <summary>
        /// The editable copy once GetEditableMesh has made one; until then the original itself.
        /// </summary>
        public BMesh FinalMesh => EditableMesh ?? OriginalMesh;

        public WorldMatrix World => OriginalMesh.World.Transform.Transform;

        public Dictionary<BFace, List<BFace>> SplitFacesReplacements = new Dictionary<BFace, List<BFace>>();
        public CSGMesh(IGCFreeOwner owner, ComposeRuntimeLayer layer, BMesh originalMesh) {
            Owner = owner;
            Layer = layer;
            OriginalMesh = originalMesh;
        }
        /// <summary>
        /// Used when an editable mesh and its split-face map already exist; the given map replaces
        /// the empty default.
        /// </summary>
        public CSGMesh(IGCFreeOwner owner, ComposeRuntimeLayer layer, BMesh originalMesh, BMesh editableMesh, Dictionary<BFace, List<BFace>> splitFaces) {
            Owner = owner;
            Layer = layer;
            OriginalMesh = originalMesh;
            EditableMesh = editableMesh;
            SplitFacesReplacements = splitFaces;
        }

        public BoundingBox GetWorldAABB() {
            // The local bounding box is computed lazily before the world box is read.
            if(!OriginalMesh.AABB.HasValue)
                OriginalMesh.CalculateBoundingBox();
            return OriginalMesh.WorldAABB;
        }

        /// <summary>
        /// Before the copy exists, the final buffer and spatial hash were built from OriginalMesh,
        /// so creating the copy frees them and they are rebuilt from the copy when next requested.
        /// </summary>
        public BMesh GetEditableMesh() {
            if(EditableMesh == null) {
                EditableMesh = DuplicateMesh(Owner, OriginalMesh);
                FreeFinalCSGInfo();
            }
            return EditableMesh;
        }
        static BMesh DuplicateMesh(IGCFreeOwner owner, BMesh sourceMesh) {
            // The source's face count is used as the initial capacity; AABB, World and LowPoly are
            // carried over so the copy renders and culls like the original.
            var output = BMesh.Create(owner, sourceMesh.Name, sourceMesh.PatternProcessObject, sourceMesh.Faces.Count);
            output.AddMesh(sourceMesh, false);
            output.AABB = sourceMesh.AABB;
            output.World = sourceMesh.World;
            output.LowPoly = sourceMesh.LowPoly;
            return output;
        }

        /// <summary>
        /// Both buffers are built once and kept until FreeAllCSGInfo or FreeFinalCSGInfo clears
        /// them.
        /// </summary>
        public BMeshBuffer GetOriginalMeshBuffer() {
            if(OriginalMeshBuffer == null) {
                OriginalMeshBuffer = OriginalMesh.ToBuffer(Owner, true, false);
            }
            return OriginalMeshBuffer;
        }
        public BMeshBuffer GetFinalMeshBuffer() {
            if(FinalMeshBuffer == null) {
                FinalMeshBuffer = FinalMesh.ToBuffer(Owner, true, false);
            }
            return FinalMeshBuffer;
        }

        /// <summary>Calculate spatial information for this csg mesh for more efficient plane/vebi/ray intersection.</summary>
        public Dictionary<int, List<int>> CreateFinalMeshSpatial(int tileSize) {
            // tileSize is used only when the lookup is built. A first call with 8 followed by a
            // call with 16 still returns the 8-tile lookup until FreeFinalCSGInfo is called.
            if(FinalMeshSpatial == null) {
                var buffer = GetFinalMeshBuffer();
                FinalMeshSpatial =
                    ComposeCSG.CreateSpatialHashLookup(
                    tileSize, buffer.Builder, buffer.bMesh.World.Transform
                    );
            }
            return FinalMeshSpatial;
        }

        public void SubDivideFace(int finalMesh_bFaceIndex) {
            // The face is read before subdividing, because the index no longer refers to it
            // afterwards.
            var bFace = FinalMesh.Faces[finalMesh_bFaceIndex];
            var replacements = FinalMesh.SubDivideFace(finalMesh_bFaceIndex);

            // Every cached buffer and spatial hash is stale once the faces change.
            FreeAllCSGInfo();

            if(FinalMesh == OriginalMesh) {
                //we only need to do more if an editable mesh has been created
                return;
            }

            //  find face index "i" of bFace in original mesh
            var origmeshface_index = OriginalMesh.Faces.IndexOf(bFace);

            //  if found, i.e. the face wasn't added by a previous subdivide, replace it with the subdivided faces
            if(origmeshface_index != -1) {
                OriginalMesh.RemoveFaceAndLoops(origmeshface_index);
                foreach(var newface in replacements)
                    OriginalMesh.AddFace(newface);
            }
        }


        /// <summary>
        /// Frees both the original and the final caches, leaving the meshes themselves intact.
        /// </summary>
        public void FreeAllCSGInfo() {
            FreeOriginalCSGInfo();
            FreeFinalCSGInfo();
        }

        void FreeOriginalCSGInfo() {
            Owner.FreeMember(OriginalMeshBuffer);
            OriginalMeshBuffer = null;
        }
        public void FreeFinalCSGInfo() {
            // The buffer goes back through Owner, and the spatial lists and dictionary go back to
            // their pool.
            Owner.FreeMember(FinalMeshBuffer);
            FreeSpatial(FinalMeshSpatial);
            FinalMeshBuffer = null;
            FinalMeshSpatial = null;
        }

        static void FreeSpatial(Dictionary<int, List<int>> spatial) {
            if(spatial == null)
                return;
            // Each bucket list is freed before the dictionary that holds it.
            foreach(var li in spatial)
                li.Value.Free();
            spatial.Free();
        }


        /// <summary>
        /// The first request for a face stores an empty list, so callers can append split faces to
        /// the returned list directly.
        /// </summary>
        public List<BFace> GetOrAddInnerPointInfo(BFace face) {
            if(!SplitFacesReplacements.TryGetValue(face, out var result)) {
                result = new List<BFace>();
                SplitFacesReplacements.Add(face, result);
            }
            return result;
        }


        [AlgorithmVisualisation]
        public void InterpolateSplitFaceTexCoords(HashSet<VertexPoint> processedPointsCache, List<CSGMesh> vis_otherMeshes) {
            Sandbox.Visualisation.Global.H.Info("InterpolateSplitFaceTexCoords", Color.Green, false, false);

            //find split points that are almost ontop of edges of the cut face, and duplicate the edge at the points position
            //to increase accuracy when they're ontop of split faces (and interpolate uvs from the quad)
            var visitedFaces = SandboxLib.Cache.CacheExtensions.GetHashSet<Tuple<BFace, BFace>>();
            // Pooled collections; both are returned at the end of the method.
            var tempVs = SandboxLib.Cache.CacheExtensions.GetList<VertexPoint>(10);
            foreach(var cuts in SplitFacesReplacements) {
                tempVs.Clear();
                cuts.Key.GetVertices(tempVs);
                // The triangle indices refer to positions in tempVs, which GetVertices has just
                // filled from the same face.
                var cutFaceTris = cuts.Key.GetTriangleIndicies();
                foreach(var splitFace in cuts.Value) {
                    var orderedKey = new Tuple<BFace, BFace>(cuts.Key, splitFace);
                    if(visitedFaces.Contains(orderedKey))
                        continue;
                    foreach(var splitLoop in splitFace.Loops) {
                        var splitVertex = splitLoop.Vertex;
                        if(processedPointsCache.Contains(splitVertex)) {
                            //if it's already been checked, don't go any further, it might
                            //have grabbed a texcoord from a dupe, and if we re-interpolate, it will change the
                            //result each time
                            //we need to duplicate the point it also has
                            splitVertex = splitVertex.Clone(splitVertex.Owner, null);
                            var loopEdge = FinalMesh.GetOrAddEdge(splitVertex, splitLoop.Edge.OtherVertex(splitLoop.Vertex));
                            splitLoop.Vertex = splitVertex;
                            splitLoop.ReplaceEdge(loopEdge);
                        }

                        bool visitedVertex = false;
                        // Triangles are read three indices at a time. Corners and edges are tried
                        // before the interior, and the first hit ends the search.
                        for(int vi = 0; vi < cutFaceTris.Length; vi += 3) {
                            var v0 = tempVs[cutFaceTris[vi]];
                            var v1 = tempVs[cutFaceTris[vi + 1]];
                            var v2 = tempVs[cutFaceTris[vi + 2]];

                            //if any of these return true, we've grabbed a texcoord from
                            //an edge or point, so we're done
                            if(GetTexCoordFromPointOrEdge(splitVertex, v0, v1) ||
                                GetTexCoordFromPointOrEdge(splitVertex, v1, v2) ||
                                GetTexCoordFromPointOrEdge(splitVertex, v2, v0)
                            ) {
                                visitedVertex = true;
                                break;
                            }

                            // Interior interpolation is used only when all three corners have
                            // texcoords.
                            if(splitVertex.Position.Value.PointIsOnTriangle(v0.Position.Value, v1.Position.Value, v2.Position.Value)
                                && v0.TexCoords.HasValue && v1.TexCoords.HasValue && v2.TexCoords.HasValue) {
                                splitVertex.TexCoords = v0.Position.Value.InterpolateTexCoord(
                                   v1.Position.Value, v2.Position.Value,
                                   v0.TexCoords.Value, v1.TexCoords.Value, v2.TexCoords.Value,
                                   splitVertex.Position.Value
                                   );
                                visitedVertex = true;
                                break;
                            }
                        }

                        // After a clone, splitLoop.Vertex is the new vertex, so the clone is the
                        // one recorded.
                        if(visitedVertex)
                            processedPointsCache.Add(splitLoop.Vertex);
                    }
                    visitedFaces.Add(orderedKey);
                }
            }

            visitedFaces.Free();
            tempVs.Free();
        }

        /// <summary>
        /// A vertex identical to an endpoint returns true and keeps its own texcoord. Within a
        /// 0.0001 tolerance, a point before or after the segment takes the nearer endpoint's
        /// texcoord, and a point on it is lerped: with endpoint texcoords (0,0) and (1,0) and a
        /// lerp of 0.25, it gets (0.25,0). Any other result returns false.
        /// </summary>
        static bool GetTexCoordFromPointOrEdge(VertexPoint mut_point, VertexPoint p1, VertexPoint p2) {
            if(mut_point == p1 || mut_point == p2)
                return true;

            float lerpDistance;
            MathUtils.ClosestPointType pointType;
            if(MathUtils.PointIsOnLineSegment(p1.Position.Value, p2.Position.Value, mut_point.Position.Value, out pointType, out lerpDistance, 0.0001f)) {
                switch(pointType) {
                    case MathUtils.ClosestPointType.BeforeLine:
                        mut_point.TexCoords = p1.TexCoords;
                        return true;
                    case MathUtils.ClosestPointType.AfterLine:
                        mut_point.TexCoords = p2.TexCoords;
                        return true;
                    case MathUtils.ClosestPointType.OnSegment:
                        mut_point.TexCoords = p1.TexCoords + ((p2.TexCoords - p1.TexCoords) * lerpDistance);
                        return true;
                }
            }
            return false;
        }
        public void CopyNormalsToSplitFaceNormalsForFlatShading() {
            //copy the normal from the original mesh to new points in the edited mesh for flat shading
            foreach(var cuts in SplitFacesReplacements) {
                // Each vertex of the split faces gets the normal of the cut face's first vertex,
                // so flat shading sees one normal across every piece of that face.
                var normal = cuts.Key.Loops[0].Vertex.Normal;
                foreach(var splitface in cuts.Value) {
                    foreach(var loop in splitface.Loops) {
                        loop.Vertex.Normal = normal;
                    }
                }
            }
        }
        static void VisUVFaceAndPoint(MethodVisualisationPoint vis, BFace origFace, List<BFace> splitFaces,
            VertexPoint point, Color brush, List<CSGMesh> vis_otherMeshes, WorldMatrix world) {
            // All models are built under a temporary owner and released when the using block ends.
            // The combined split meshes are offset 10 units along the cut face's normal, so they
            // sit apart from the original face.
            if(VisualisationCore.On) {
                using(var owner = new GCFreeOwner()) {
                    var originalModel = origFace.VisHelperToModel(owner, BProject.UserSelection.UpdateRenderLock);
                    originalModel.OdeType.Texture = BProject.checkerboardTexture;

                    var combinedSplitFaces = BMesh.Create(owner, "", null, 50);
                    foreach(var splitmesh in vis_otherMeshes)
                        combinedSplitFaces.AddMesh(splitmesh.FinalMesh, true);
                    var splitModel = combinedSplitFaces.ToModel(owner, BProject.UserSelection.UpdateRenderLock, false, false);

                    var splitWorld = world;
                    var normal = origFace.CalculateNormal();
                    splitWorld.MulBy(new WorldMatrix(Matrix.CreateTranslation(normal * 10)));

                    originalModel.world = world;
                    splitModel.world = splitWorld;
                }
            }
        }

        /// <summary>
        /// The process name part is empty when the mesh's process object is not a PatternProcess.
        /// </summary>
        public override string ToString() => base.ToString() + $" - {FinalMesh.Name} - {(FinalMesh.PatternProcessObject as PatternProcess)?.Name}";
    }
}
