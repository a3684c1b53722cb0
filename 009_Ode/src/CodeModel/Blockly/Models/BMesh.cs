/*
 * Holds a pooled polygon mesh made of vertex points, edges and loop-based faces, plus UV seams. It
 * builds faces from vertices, splits meshes by connectivity, material or UV seam, and turns faces
 * into triangles for render buffers and models. Every mesh comes from Create, which draws from a
 * shared pool and sets up fresh vertex and face collections; Clear undoes that, so a cleared mesh
 * must be created again before use. Edge lookups share one reusable probe edge and read back the
 * matched edge from the edge set's comparer, so only one lookup can use them at a time. Faces
 * added from another mesh are the same objects, not copies, so mutations such as SplitAtSeams show
 * up in every mesh that holds them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using CodeModel._2_0;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Ode.Model;
using SandboxLib;
using SandboxLib.Cache;
using SandboxLib.Render;
using SandboxLib.Utils;
using Sandbox.Visualisation;
using System.Collections.Immutable;
using BGFaceMap = System.Collections.Generic.Dictionary<CodeModel.Blockly.Models.BFace, System.Collections.Generic.Dictionary<CodeModel._2_0.VertexPoint, CodeModel._2_0.VertexPoint>>;
using SandboxLib.Foundations;
using SandboxLib.MathSpace;
using SandboxLib.Shapes._3D;
using SandboxLib.States;
using SandboxLib.Textures;
using VertexBuffer = Microsoft.Xna.Framework.Graphics.VertexBuffer;
using VertexPositionColour = Microsoft.Xna.Framework.Graphics.VertexPositionColor;
using VertexPositionNormalTexture = Microsoft.Xna.Framework.Graphics.VertexPositionNormalTexture;

namespace CodeModel.Blockly.Models
{
    /*
     * Baked Mesh, has verticies colours & normal etc all that fun stuff.
     *
     *  ~~ Creation of seam
     *   .1.2.
     *  .3.4.5
     *  .6.7.
     *  - these share the same base vertext
     *  - all 3 are connected along the verticle edge - 2->3->7->6
     *  - 1 is connected to 2 on the horizontal  and 3.
     *  - 4 is connected to 5, 3. 7.
     *
     *  1 is connected to 4, connected vertically to 2 by edge.
     *  2 is connected to 3, vertically to 5 by edge  [2->3->7->6]
     *  5 is connected to 6 connected vertically to 4.
     *
     */

    // mesh is saved as a group of points -  vertex, colour, normal, uv
    // and faces as loops around those points
    public class BMesh : BaseId, IGCFreeMember
    {
        
        /// <summary>
        /// Compile-time switch, fixed at false here.
        /// </summary>
        private const bool DEBUG_LIFT_SEAMS = false;

        #region Members

        /// <summary>
        /// Copied into every mesh this one creates by splitting or converting.
        /// </summary>
        public string Name;

        /// <summary>
        /// Not read in this class; it is only passed on to every mesh created from this one.
        /// </summary>
        public object PatternProcessObject;

        //Keep track of all the verticies, edges and faces in this mesh
        public HashSet<CodeModel._2_0.VertexPoint> Vertices;
        /// <summary>
        /// Built once in the constructor with SymmetricEdgeComparer and only emptied by Clear, so
        /// it outlives pooling. Vertices and Faces, by contrast, are taken from the sorted cache on
        /// every Create.
        /// </summary>
        public HashSet<BEdge> Edges;
        /// <summary>
        /// Order matters: RemoveFaceAndLoops and SubDivideFace take indices into this list, and
        /// buffers record these indices per triangle.
        /// </summary>
        public List<BFace> Faces;

        //a mesh may have a seam
        //if a mesh has a seam, it represents more than the visual extent, but seams must then be mapped to the portion of the mesh they are on
        public List<UVSeam> Seams;
        /// <summary>
        /// When true, the next edge buffer build collects edges from the face loops instead of
        /// Edges. CreateEdgeBufferVerts resets it to null afterwards, so it applies to one build
        /// only.
        /// </summary>
        public bool? edgeBufferShouldFindActualEdges = null;

        /// <summary>
        /// Reusable probe for GetOrAddEdge and GetEdge: its two vertices are overwritten for each
        /// lookup so that searching allocates no edge. Create makes a new one each time, because
        /// Clear drops it.
        /// </summary>
        private BEdge _tempAllocatedEdge;

        // if this mesh comes from uv mapped buffers, index into the array of uvMaps of which one we should try and update as mapping
        public int uvIndex;

        //last AABB calculated
        public BoundingBox? AABB = null;

        /// <summary>
        /// Local-to-world transform, used by WorldAABB, ToModel and the seam visualisation.
        /// </summary>
        public SRTContainer World;

        /// <summary>
        /// When set, ToMeshes gives every face its own vertex copies carrying the face normal, so
        /// shading is flat.
        /// </summary>
        public bool LowPoly;

        /// <summary>
        /// Shared by all meshes: Create takes from it and Free returns to it.
        /// </summary>
        private static GCFreeMemberPool<BMesh> Pool = new GCFreeMemberPool<BMesh>(100);

        #endregion

        #region Component Management

        /// <summary>
        /// Owner of every edge, loop and face this mesh allocates after creation.
        /// </summary>
        public SandboxLib.Cache.IGCFreeOwner Owner { get; set; }

        /// <summary>
        /// Private, so instances come only from Create. The edge set is sized for about four edges
        /// per face, so the default 50 faces gives room for 200.
        /// </summary>
        private BMesh(int estFaces = 50)
        {
            Seams = new List<UVSeam>();

            Edges = new HashSet<BEdge>(SymmetricEdgeComparer.Instance);
            Edges.SetCapacity(estFaces * 4);
            World = new SRTContainer();
        }


        #endregion

        #region Getters
        /// <summary>
        /// Reading AABB.Value throws InvalidOperationException while no box is cached, so call
        /// CalculateBoundingBox or GetOrCreateAABB first.
        /// </summary>
        public BoundingBox WorldAABB
        {
            get { return AABB.Value.Transform(World.Transform.TransformMat); }
        }

        #endregion

        #region Create
        /// <summary>
        /// A pooled mesh is reused when one is available. Only a newly constructed mesh is
        /// registered with the owner through AddMember.
        /// </summary>
        public static BMesh Create(SandboxLib.Cache.IGCFreeOwner owner, string name, object PatternProcessObject, int estFaces = 50)
        {
            var mesh = Pool.Get(owner);
            if (mesh == null)
            {
                mesh = new BMesh(estFaces);
                owner.AddMember(mesh);
            }

            mesh.Name = name;
            mesh.PatternProcessObject = PatternProcessObject;

            // Cached collections sized from the face estimate; Clear hands them back through
            // SortedFree.
            mesh.Vertices = SortedCacheExtensions.GetHashSet<CodeModel._2_0.VertexPoint>(estFaces * 4);
            mesh.Faces = SortedCacheExtensions.GetList<BFace>(estFaces);

            mesh.edgeBufferShouldFindActualEdges = null;

            // The probe edge is owned by the owner passed in, not by the Owner property.
            mesh._tempAllocatedEdge = BEdge.Create(owner, null, null);

            mesh.uvIndex = 0;

            return mesh;
        }

        /// <summary>
        /// After this call Vertices and Faces are null, so every add, split or export fails until
        /// Create runs again. A uvIndex of -1 marks a cleared mesh; Create sets it to 0.
        /// </summary>
        public virtual void Clear()
        {
            this.Vertices.SortedFree();
            Vertices = null;

            // don't return edges just lose ref - these properties couold be seen elsewhere  - there was an 'out of index bug during edge buffering
            Edges.Clear();

            this.Faces.SortedFree();
            Faces = null;

            Name = null;
            PatternProcessObject = null;
            Seams.Clear();
            edgeBufferShouldFindActualEdges = null;

            _tempAllocatedEdge = null;

            uvIndex = -1;

            AABB = null;
            // A new container rather than a reset of the old one.
            World = new SRTContainer();
            LowPoly = false;
        }

        /// <summary>
        /// Hands the mesh back to the shared pool, where a later Create can pick it up.
        /// </summary>
        public void Free()
        {
            Pool.Free(this);
        }
        #endregion


        #region Vertex Adding
        /// <summary>
        /// Vertices is a HashSet, so adding a point that is already present changes nothing. The
        /// argument is returned so that callers can chain.
        /// </summary>
        public CodeModel._2_0.VertexPoint AddVertex(CodeModel._2_0.VertexPoint vertex)
        {
            Vertices.Add(vertex);
            return vertex;
        }

        #endregion


#region Edge Adding

        /// <summary>
        /// Finds the stored edge matching v1 and v2 under the set's comparer, or creates and stores
        /// one. For example, with edge A-B already stored, asking for (B, A) returns whatever the
        /// comparer matches, with no allocation.
        /// </summary>
        public BEdge GetOrAddEdge(CodeModel._2_0.VertexPoint v1, CodeModel._2_0.VertexPoint v2)
        {
            _tempAllocatedEdge.Vertex1 = v1;
            _tempAllocatedEdge.Vertex2 = v2;
   
            if (!Edges.Contains(_tempAllocatedEdge))
            {
                var edge = BEdge.Create(Owner, v1, v2);
                Edges.Add(edge);
                return edge;
            }
            // Contains leaves the matched stored edge in the comparer's lastMatchLHS, so this must
            // be read straight after Contains, with no other comparison on that comparer in
            // between.
            return SymmetricEdgeComparer.Instance.lastMatchLHS;
        }

        /// <summary>
        /// Same lookup as GetOrAddEdge, but a missing edge throws instead of being created.
        /// </summary>
        public BEdge GetEdge(CodeModel._2_0.VertexPoint v1, CodeModel._2_0.VertexPoint v2)
        {
            _tempAllocatedEdge.Vertex1 = v1;
            _tempAllocatedEdge.Vertex2 = v2;

            if (Edges.Contains(_tempAllocatedEdge))
            {
                return ((SymmetricEdgeComparer)Edges.Comparer).lastMatchLHS;
            }
            throw new InvalidOperationException("Edge not found");
        }

        /// <summary>
        /// The edge is created before the add test; if an equal edge is already stored,
        /// InvalidOperationException is thrown.
        /// </summary>
        public BEdge AddEdge(CodeModel._2_0.VertexPoint v1, CodeModel._2_0.VertexPoint v2)
        {
            var edge = BEdge.Create(Owner, v1, v2);
            if (!Edges.Add(edge))
                throw new InvalidOperationException("Edge already exists");

            return edge;
        }

        #endregion

        #region Face Adding


        /// <summary>
        /// Each loop holds its start vertex and the edge to the next vertex: v1→v2, v2→v3, v3→v1.
        /// Pass addVerts false when the points are already in Vertices.
        /// </summary>
        public BFace AddFace(CodeModel._2_0.VertexPoint v1, CodeModel._2_0.VertexPoint v2, CodeModel._2_0.VertexPoint v3, Ode.Model.BMaterial mat, bool addVerts = true)
        {
            if (addVerts)
            {
                AddVertex(v1);
                AddVertex(v2);
                AddVertex(v3);
            }

            // GetOrAddEdge lets the new face reuse the edges it shares with existing faces.
            var e1 = GetOrAddEdge(v1, v2);
            var e2 = GetOrAddEdge(v2, v3);
            var e3 = GetOrAddEdge(v3, v1);

            var l1 = BLoop.Create(Owner, v1, e1);
            var l2 = BLoop.Create(Owner, v2, e2);
            var l3 = BLoop.Create(Owner, v3, e3);

            var face = BFace.Create(Owner);
            face.AddLoop(l1);
            face.AddLoop(l2);
            face.AddLoop(l3);

            // The back-link from loop to face is used, for example, by VisSeam through
            // loop.ParentFace.
            l1.ParentFace = face;
            l2.ParentFace = face;
            l3.ParentFace = face;

            Faces.Add(face);

            face.Material = mat;

            return face;
        }


        //faces don't need to be quads - an be a loop to a CCW order? must check
        public BFace AddFace(CodeModel._2_0.VertexPoint v1, CodeModel._2_0.VertexPoint v2, CodeModel._2_0.VertexPoint v3, VertexPoint v4, BEdge edge1, BEdge edge2, BEdge edge3, BEdge edge4, BMaterial mat)
        {
            // Nothing is added to Vertices or Edges here: the caller must already have registered
            // the four points and supplied the edges in loop order.
            var l1 = BLoop.Create(Owner, v1, edge1);
            var l2 = BLoop.Create(Owner, v2, edge2);
            var l3 = BLoop.Create(Owner, v3, edge3);
            var l4 = BLoop.Create(Owner, v4, edge4);

            var face = BFace.Create(Owner);
            face.AddLoop(l1);
            face.AddLoop(l2);
            face.AddLoop(l3);
            face.AddLoop(l4);
            l1.ParentFace = face;
            l2.ParentFace = face;
            l3.ParentFace = face;
            l4.ParentFace = face;

            Faces.Add(face);

            face.Material = mat;

            return face;
        }

        /// <summary>
        /// Loop i runs from vertices[i] to vertices[(i + 1) % Count]. With four points, i = 3 gives
        /// i2 = 0, which closes the ring. An empty list creates no face, adds nothing and returns
        /// null.
        /// </summary>
        public BFace AddFace(List<CodeModel._2_0.VertexPoint> vertices, BMaterial mat)
        {
            BFace face = null;
            for (int i = 0; i < vertices.Count; i++)
            {
                var i2 = (i + 1) % vertices.Count;

                AddVertex(vertices[i]);

                var edge = GetOrAddEdge(vertices[i], vertices[i2]);

                BLoop loop = BLoop.Create(Owner, vertices[i], edge);
                if (face == null)
                {
                    face = BFace.Create(Owner);
                }
                face.AddLoop(loop);
            }

            if (face != null)
            {
                Faces.Add(face);
                face.Material = mat;
            }

            return face;
        }


        /// <summary>
        /// Adopts an existing face as it is: its loops, edges and vertices are shared, not copied,
        /// and its material stays unchanged.
        /// </summary>
        public void AddFace(BFace face)
        {
            foreach (var loop in face.Loops)
            {
                Vertices.Add(loop.Vertex);
                Edges.Add(loop.Edge);   //no need to use get or add because the loops already hold their edges
            }


            Faces.Add(face);
        }
#endregion

        /// <summary>
        /// Merges by reference, so faces, edges and vertices become shared between both meshes.
        /// </summary>
        public void AddMesh(BMesh mesh, bool addSeams = true)
        {
            Vertices.AddRange(mesh.Vertices);
            Edges.AddRange(mesh.Edges);

            Faces.AddRange(mesh.Faces);


            //order of seams within this mesh will change
            //so this will need updating
            if (addSeams)
                this.Seams.AddRange(mesh.Seams);
        }


        /// <summary>
        /// Each loop of the face is removed from its edge's radial cycle, and any edge left with no
        /// loops is dropped from Edges. Vertices are kept. Removing the face shifts the indices of
        /// all later faces down by one.
        /// </summary>
        public void RemoveFaceAndLoops(int bMeshFaceIndex)
        {


            foreach (var loop in Faces[bMeshFaceIndex].Loops)
            {
                var edge = loop.Edge;

                edge.RemoveRadialCycleLoop(loop);
                if (edge.RadialCycleLoops.Count == 0)
                {
                    Edges.Remove(edge);
                }
            }

            Faces.RemoveAt(bMeshFaceIndex);
        }


        #region Face Structures

        /// <summary>
        /// Splits this mesh into multiple meshes by boundaries - non connected faces (boundaries are split, and not retained - this is used to divide up a mesh if they are visually connected but conceptually different on the mesh model
        /// </summary>
        /// <returns></returns>
        public List<BMesh> SplitByBoundaries(SandboxLib.Cache.IGCFreeOwner owner)
        {
            // Faces are shared with the new meshes, not copied. A face whose loop count is zero or
            // whose neighbours are unreachable still becomes its own one-face mesh.
            var faces = this.Faces;
            var resultMeshes = new List<BMesh>();

            // Works on a copy so that this.Faces is left untouched while faces are claimed.
            var facesCopy = new HashSet<BFace>(faces);
            int meshIndexCounter = 0;
            while(facesCopy.Count > 0)
            {
                var nextMesh = BMesh.Create(owner, Name, PatternProcessObject);
                resultMeshes.Add(nextMesh);

                var seedQueue = new Stack<BFace>();
                // Each pass of the outer loop seeds a depth-first fill from any unclaimed face and
                // collects one connected component.
                seedQueue.Push(facesCopy.First());

                while (seedQueue.Count > 0)
                {
                    //add this to mesh
                    var neighbour = seedQueue.Pop();

                    // A face is pushed once for each neighbour that reaches it, so this test makes
                    // sure it is added only once.
                    if (facesCopy.Contains(neighbour))
                    {
                        nextMesh.AddFace(neighbour);
                        facesCopy.Remove(neighbour);

                        foreach (var neighbourNeighbour in neighbour.NeighbourFaces())
                        {
                            seedQueue.Push(neighbourNeighbour.Face);
                        }
                    }
                }

                meshIndexCounter++;
            }

            return resultMeshes;
        }

        /// <summary>
        /// Makes one new mesh per distinct material, with the faces shared. A face with a null
        /// Material makes the dictionary lookup throw.
        /// </summary>
        public Dictionary<BMaterial, BMesh> SplitByMaterial(SandboxLib.Cache.IGCFreeOwner owner)
        {
            var faces = this.Faces;
            var resultMeshes = new Dictionary<BMaterial, BMesh>();

            for (var i = 0; i < faces.Count; i++)
            {
                var face = faces[i];
                BMesh mesh;
                if (!resultMeshes.TryGetValue(face.Material, out mesh))
                {
                    mesh = BMesh.Create(owner, Name, PatternProcessObject);
                    resultMeshes.Add(face.Material, mesh);
                }

                mesh.AddFace(face);
            }

            return resultMeshes;
        }

        /// <summary>
        /// Groups faces by material without building meshes. The lists come from CacheExtensions,
        /// so the caller frees them; ToMeshes does this after use.
        /// </summary>
        public Dictionary<BMaterial, List<BFace>> SplitFacesByMaterial()
        {
            var faces = this.Faces;
            var resultMeshes = new Dictionary<BMaterial, List<BFace>>();

            for (var i = 0; i < faces.Count; i++)
            {
                var face = faces[i];
                List<BFace> mesh;
                if (!resultMeshes.TryGetValue(face.Material, out mesh))
                {
                    mesh = CacheExtensions.GetList<BFace>(10);
                    resultMeshes.Add(face.Material, mesh);
                }

                mesh.Add(face);
            }

            return resultMeshes;
        }

        #endregion

        public List<BMesh> SplitAtSeams(SandboxLib.Cache.IGCFreeOwner owner, SandboxLib.Render.VisualisationContainer vc)
        {
            // Starts the recursive-style helper with a fresh result list.
            var mutMeshes = new List<BMesh>();
            return SplitAtSeams(owner, mutMeshes, vc);
        }


#region Mutations - we want there to be a clear boundary where the edited model ends and we no longer are modifying it
        //Splits & Mutations
        [AlgorithmVisualisation]
        private List<BMesh> SplitAtSeams(SandboxLib.Cache.IGCFreeOwner owner, List<BMesh> resultMeshes, SandboxLib.Render.VisualisationContainer vc)
        {
            #region Vis
            // Visualisation handle, passed to VisMeshAndSeams for each piece.
            var vis = Sandbox.Visualisation.Global.H.Info(
                "SplitAtSeams",
                Color.Gray,
                alwaysContinue: false,
                maintainVisuals:false
                );
            #endregion


            // This method walks across a mesh splitting it into separate meshes in order to separate the UV sameless regions
                // The way it walks the mesh is across edges
                // But keeps track of the nodes on that edge so that when a new mesh is created from traversing that edge it will do so with a connection on that edge so that the user doesn't see any seams.
                    // So, we step through the mesh, adding the faces to each mesh
                    // - if this edge isn't a seam, we pass straight through
                    // - if the verticies have already been assigned replacement verticies, they are replaced in the loop
                    // - else, the point is copied, and a replacement is stored 

            var finishedMesh = this;

            // Every edge that lies under a seam loop. The walk never crosses these, which is what
            // separates the pieces.
            var seedEdges = CacheExtensions.GetHashSet<BEdge>(Seams.SelectMany(s => s.Loops.Select(l => l.edgeLoop.Edge)));
            // Both ends of each seam edge, the loop's vertex and the next loop's vertex. Only
            // these points are cloned, so vertices away from seams stay shared.
            var seedPoints = CacheExtensions.GetHashSet<VertexPoint>(Seams.SelectMany(s => s.Loops.SelectMany(l => new VertexPoint[] {l.edgeLoop.Vertex, l.edgeLoop.LLNext().Vertex})));

            var unvisitedFaces = CacheExtensions.GetHashSet<BFace>(Faces);


            // The first piece gets uvIndex 1, the next 2, and so on, which keeps them apart from
            // the 0 that Create assigns.
            var meshIndex = 0;
            //go from any face to the next until we have a mesh that represents the whole visual extent except the seams
            while (unvisitedFaces.Count > 0)
            {
                //we feed the new mesh into this set, for activities to operate on it separately
                var resultMesh = BMesh.Create(owner, Name, PatternProcessObject);
                resultMesh.uvIndex = meshIndex + 1;
                resultMesh.World = this.World;
                resultMeshes.Add(resultMesh);

                // Loops whose vertex, or whose next loop's vertex, was swapped for a copy. Their
                // edges are rebuilt once the piece is complete.
                List<BLoop> loopsInChanges = CacheExtensions.GetList<BLoop>(10);
                // For each face, maps each original point to its replacement, so that later faces
                // reached across non-seam edges reuse the same copy.
                BGFaceMap faceMap = CacheExtensions.GetDictionary<BFace, System.Collections.Generic.Dictionary<CodeModel._2_0.VertexPoint, CodeModel._2_0.VertexPoint>>(10);

                //track the changes we are making in this mesh
                var seedQueue = CacheExtensions.GetStack<BFace>(10);
                seedQueue.Push(unvisitedFaces.First());

                while (seedQueue.Count > 0)
                {
                    //add this to mesh
                    var wf = seedQueue.Pop();

                    // A face can be pushed several times, once for each neighbour that reaches it;
                    // only the first pop processes it.
                    if (unvisitedFaces.Contains(wf))
                    {
                        // The face is moved into the piece and registered before its loops are
                        // rewritten below.
                        resultMesh.AddFace(wf);
                        unvisitedFaces.Remove(wf);

                        //copies already made by the neighbouring faces reached across non seam edges
                        var neighbourCopies = CacheExtensions.GetDictionary<VertexPoint, VertexPoint>(10);

                        // Only neighbours across non-seam edges are followed, and their earlier
                        // copies gathered; faces across a seam are left for a later piece. When
                        // two neighbours map the same point, the first copy wins.
                        foreach (var wfNextEdge in wf.NeighbourFaces())
                        {
                            if (!seedEdges.Contains(wfNextEdge.Edge))
                            {
                                Dictionary<VertexPoint, VertexPoint> neighbourMap;
                                if (faceMap.TryGetValue(wfNextEdge.Face, out neighbourMap))
                                {
                                    foreach (var copy in neighbourMap)
                                    {
                                        if (!neighbourCopies.ContainsKey(copy.Key))
                                        {
                                            neighbourCopies.Add(copy.Key, copy.Value);
                                        }
                                    }
                                }
                                seedQueue.Push(wfNextEdge.Face);
                            }
                        }

                        Dictionary<VertexPoint, VertexPoint> wfVertexPointMapCopy = null;
                        bool isFirstLoop = true;
                        bool firstWasCopied = false;
                        bool previousWasCopied = false;
                        foreach (var loop in wf.Loops)
                        {
                            bool isCopied = false;
                            VertexPoint wfCopiedPoint;

                            // A copy made by a neighbour is reused first, so that both faces along
                            // a shared non-seam edge meet at one point. For example, if face F1
                            // cloned seam point B into B1, its neighbour F2 that also touches B
                            // gets B1 too.
                            if (neighbourCopies.TryGetValue(loop.Vertex, out wfCopiedPoint))
                            {
                                if (wfVertexPointMapCopy == null)
                                {
                                    wfVertexPointMapCopy = CacheExtensions.GetDictionary<VertexPoint, VertexPoint>(2);
                                    faceMap.Add(wf, wfVertexPointMapCopy);
                                }
                                wfVertexPointMapCopy.Add(loop.Vertex, wfCopiedPoint);
                                loop.Vertex = wfCopiedPoint;

                                loopsInChanges.Add(loop);
                                isCopied = true;
                            }
                            else if (seedPoints.Contains(loop.Vertex))
                            {
                                // No neighbour has copied this seam point yet, so a fresh clone is
                                // made and recorded for faces visited later.
                                var newCopiedPoint = loop.Vertex.Clone(Owner, null);
                                resultMesh.Vertices.Add(newCopiedPoint);    //add to result directly because this is the only way this point is used

                                if (wfVertexPointMapCopy == null)
                                {
                                    wfVertexPointMapCopy = CacheExtensions.GetDictionary<VertexPoint, VertexPoint>(2);
                                    faceMap.Add(wf, wfVertexPointMapCopy);
                                }
                                wfVertexPointMapCopy.Add(loop.Vertex, newCopiedPoint);      //for the next point e.g. 7->B  (hasn't been seen by edge yet)
                                loop.Vertex = newCopiedPoint;   //update the loop with the new point

                                loopsInChanges.Add(loop);
                                isCopied = true;
                            }

                            // Runs of copied loops are tracked because the loop just before a run
                            // has an edge ending at a swapped point. For example, with loops L0 to
                            // L3 and only L2 copied, L1 is also queued, because its edge L1→L2 now
                            // ends at the copy.
                            if (isCopied)
                            {
                                if (!previousWasCopied)
                                {
                                    if (isFirstLoop)
                                    {
                                        //the loop before the first one is the last loop - handled once the face is walked
                                        firstWasCopied = true;
                                    }
                                    else
                                    {
                                        //add in the overlap loop we missed because the next face won't do it for us
                                        loopsInChanges.Add(loop.LLPrev());
                                    }
                                }

                                previousWasCopied = true;
                            }
                            else
                            {
                                previousWasCopied = false;
                            }

                            isFirstLoop = false;
                        }

                        //if this face has one loop coming from the other side, it should always have a loop overlapping from this side.
                        if (firstWasCopied && !previousWasCopied)
                        {
                            //other wise, one loop will be missed by not being hit by the following face.
                            loopsInChanges.Add(wf.Loops.Last());
                        }

                        CacheExtensions.Free(neighbourCopies);
                    }
                    
                }

                #region Post Face Hustle
                {

                    //once the mesh had been assembled, we need update the connections for edges affected
                    foreach (var loop in loopsInChanges)
                    {
                        // The replacement edge runs from the loop's current vertex to the next
                        // loop's current vertex, either of which may now be a copy.
                        var edgeStart = loop.Vertex;
                        var edgeEnd = loop.LLNext().Vertex;
                        //LL Next because we want edges in forward dir
                        //We want the edge connecting edgeStart & edgeEnd, if its the wrong dir it will need its own loop too
                        var newEdge = resultMesh.GetOrAddEdge(edgeStart, edgeEnd);


                        // The loop takes the piece's edge in place of the one that was shared
                        // before the split.
                        loop.ReplaceEdge(newEdge);
                    }


                    #region User Visualisation
                    // Returns at once when vc is null.
                    UserVis_Seams(owner, vc, resultMesh, seedEdges);
                    #endregion
                    VisMeshAndSeams(resultMesh, seedEdges, vis);

                    CacheExtensions.Free(loopsInChanges);
                    CacheExtensions.Free(seedQueue);

                    // The maps inside faceMap are freed one by one before the outer dictionary.
                    foreach (var change in faceMap)
                    {
                        CacheExtensions.Free(change.Value);
                    }

                    CacheExtensions.Free(faceMap);
                }
                #endregion

                meshIndex++;
            }

            // The faces in the pieces are this mesh's own face objects, so after the call this
            // mesh's loops also point at the copied points and rebuilt edges.
            CacheExtensions.Free(seedEdges);
            CacheExtensions.Free(seedPoints);
            CacheExtensions.Free(unvisitedFaces);
            return resultMeshes;
        }


#endregion

        #region Serialization

        /// <summary>
        /// Returns null when ToMeshes produces nothing, that is, when there are no faces or every
        /// builder result was null.
        /// </summary>
        public Ode.Model.ODEModelInstance ToModel(SandboxLib.Cache.IGCFreeOwner owner, object updateRenderLock, bool splitByMaterial = false, bool? applyInvSkinTransforms = null, bool setBuffers = true)
        {
            var model = new Ode.Model.ODEModel();

            var meshes = this.ToMeshes(owner, updateRenderLock, splitByMaterial, applyInvSkinTransforms, setBuffers);
            model.Meshes.AddRange(meshes);
            if (model.Meshes.Count == 0)
            {
                return null;
            }



            // The instance gets this mesh's world transform.
            return (Ode.Model.ODEModelInstance)model.GetInstance(this.World.Transform.Transform);
        }

        /// <summary>
        /// With splitByMaterial, one render mesh is made per material and each grouped list is
        /// freed after use. Otherwise a single mesh is made and tagged with the first face's
        /// material.
        /// </summary>
        public List<Ode.Model.ODEMesh> ToMeshes(SandboxLib.Cache.IGCFreeOwner owner, object updateRenderLock, bool splitByMaterial, bool? applyInvSkinTransforms = null, bool setBuffers = true)
        {
            var mesh = this;
            List<ODEMesh> result = new List<ODEMesh>();

            if (mesh.Faces != null && mesh.Faces.Count > 0)
            {
                if (splitByMaterial)
                {
                    var materialFaces = mesh.SplitFacesByMaterial();

                    //for all BMaterialFaces

                    foreach (var kv in materialFaces)
                    {
                        MeshToBuilder(owner, updateRenderLock, this, kv.Value, kv.Key, applyInvSkinTransforms, setBuffers, result, this.LowPoly);
                        CacheExtensions.Free(kv.Value);
                    }
                }
                else
                {

                    MeshToBuilder(owner, updateRenderLock, this, mesh.Faces, mesh.Faces[0].Material, applyInvSkinTransforms, setBuffers, result, this.LowPoly);
                }

            }

            return result;
        }

        //convert a set of faces to a meshbuilder, using our existing point structures to award the most possible sharing of points.
        static void MeshToBuilder(SandboxLib.Cache.IGCFreeOwner owner, object updateRenderLock, BMesh origMesh, List<BFace> faces, BMaterial material, bool? applyInvSkinTransforms, bool setBuffers, List<ODEMesh> mut_meshes, bool lowPoly)
        {
            // The temporary owner holds the buffer only for this conversion. The render mesh is
            // built under updateRenderLock and kept only when it is not null; its name is the
            // material's name, or null when there is no material.
            using (var ownr = new SandboxLib.Cache.GCFreeOwner())
            {
                var buffer = BMeshBuffer.Create(ownr, origMesh, false); //don't populate the FaceIndicies here

                FacesToBuffer(faces, buffer, false, lowPoly);

                //only need the builder now, since we are adding to it

                buffer.Builder.CalculateBoundingBox();

                lock (updateRenderLock)
                {
                    var newMesh = buffer.Builder.ToMesh(owner, applyInvSkinTransforms, null, setVertexBuffer: false, setBuffers: setBuffers);
                    if (newMesh != null)
                    {
                        newMesh.Name = material?.Name;
                        newMesh.BMaterial = material;
                        mut_meshes.Add(newMesh);
                    }
                }
            }
        }

        /// <summary>
        /// With populateFaceIndicies, faceBMeshFaceIndicies gets one entry per emitted triangle,
        /// holding the index of its source face in Faces.
        /// </summary>
        public BMeshBuffer ToBuffer(SandboxLib.Cache.IGCFreeOwner owner, bool populateFaceIndicies, bool calcAABB)
        {
            var buffer = BMeshBuffer.Create(owner, this, populateFaceIndicies);

            FacesToBuffer(Faces, buffer, populateFaceIndicies, lowPoly: false);

            if (calcAABB)
            {
                buffer.Builder.CalculateBoundingBox();
            }

            return buffer;
        }

        /// <summary>
        /// Triangles keep order 0,1,2, or 0,2,1 when the face is flipped. Quads are split on the
        /// 1-3 diagonal into (0,1,3) and (1,2,3), which become (0,3,1) and (1,3,2) when flipped.
        /// Larger polygons go through ear clipping and are skipped when it returns null. Faces with
        /// fewer than three loops add nothing.
        /// </summary>
        static void FacesToBuffer(List<BFace> faces, BMeshBuffer buffer, bool populateFaceIndicies, bool lowPoly)
        {
            //mut
            var vertPool = CacheExtensions.GetList<VertexPoint>(5);
            //put the BMesh point positions into a tri/quad? buffer
            for (var j = 0; j < faces.Count; j++)
            {
                var loops = faces[j].Loops;
                // False means the face is flipped, and the second and third corner of each
                // triangle are swapped to reverse the winding.
                var normal = faces[j].IsNotFlipped;

                //get the verticies for copy
                vertPool.Clear();

                if(lowPoly)
                {
                    // The clones belong to the buffer's owner, so the face's own shared points
                    // keep their smooth normals.
                    var faceNormal = faces[j].CalculateNormal();
                    //quick copy of the points with the new normal
                    for (int k = 0; k < loops.Count; k++)
                    {
                        var newPoint = loops[k].Vertex.Clone(buffer.Owner, null);
                        newPoint.Normal = faceNormal;
                        vertPool.Add(newPoint);
                    }
                }
                else
                {
                    for (int k = 0; k < loops.Count; k++)
                    {
                        vertPool.Add(loops[k].Vertex);
                    }
                }
             

                // This test comes after vertPool is filled, so in low-poly mode a face with fewer
                // than three loops still clones its points before being skipped.
                if (loops.Count < 3)
                {
                    continue;
                }

                if (loops.Count == 3)
                {
                    buffer.Builder.AddTriFace(vertPool[0], vertPool[normal ? 1 : 2], vertPool[normal ? 2 : 1], modifyMembers: false);
                    if (populateFaceIndicies)
                    {
                        buffer.faceBMeshFaceIndicies.Add(j);
                    }
                }
                else if (loops.Count == 4)
                {
                    buffer.Builder.AddTriFace(vertPool[0], vertPool[normal ? 1 : 3], vertPool[normal ? 3 : 1], modifyMembers: false);
                    buffer.Builder.AddTriFace(vertPool[1], vertPool[normal ? 2 : 3], vertPool[normal ? 3 : 2], modifyMembers: false);
                    if (populateFaceIndicies)
                    {
                        buffer.faceBMeshFaceIndicies.Add(j);
                        buffer.faceBMeshFaceIndicies.Add(j);
                    }
                }
                else
                {
                    // The indices refer to positions in loops, which match positions in vertPool
                    // because both were filled in the same order.
                    IList<ushort> indicies = CodeModel._2_0.EarClippingTriangulator.Triangulate(loops);
                    if (indicies == null)
                        continue;

                    //add to builder in order
                    for (var i = 0; i < indicies.Count; i += 3)
                    {
                        buffer.Builder.AddTriFace(vertPool[indicies[i]], vertPool[indicies[i + (normal ? 1 : 2)]], vertPool[indicies[i + (normal ? 2 : 1)]], modifyMembers: false);
                        if (populateFaceIndicies)
                        {
                            buffer.faceBMeshFaceIndicies.Add(j);
                        }
                    }
                }
            }

        }



        /// <summary>
        /// Convert a mesh to triangle and quad faces, splitting faces of more corners into triangles.
        /// </summary>
        /// <returns></returns>
        public BMesh ToQuads(SandboxLib.Cache.IGCFreeOwner owner)
        {
            // The vertex points are shared with this mesh, while new edges, loops and faces are
            // made. A flipped quad keeps all four corners in the order 0,3,2,1.
            var quadMesh = BMesh.Create(owner, this.Name, this.PatternProcessObject);

            //put the BMesh point positions into a tri/quad? buffer
            for (var j = 0; j < Faces.Count; j++)
            {
                var loops = Faces[j].Loops;
                var normal = Faces[j].IsNotFlipped;

                if (loops.Count < 3)
                {
                    continue;
                }

                if (loops.Count == 3)
                {
                    quadMesh.AddFace(loops[0].Vertex, loops[normal ? 1 : 2].Vertex, loops[normal ? 2 : 1].Vertex, Faces[j].Material);
                }
                else if (loops.Count == 4)
                {
                    quadMesh.AddFace(new List<CodeModel._2_0.VertexPoint> { loops[0].Vertex, loops[normal ? 1 : 3].Vertex, loops[2].Vertex, loops[normal ? 3 : 1].Vertex }, Faces[j].Material);
                }
                else
                {
                    IList<ushort> indicies = CodeModel._2_0.EarClippingTriangulator.Triangulate(loops);
                    if (indicies == null)
                        continue;

                    //add to builder in order
                    for (var i = 0; i < indicies.Count; i += 3)
                    {
                        quadMesh.AddFace(loops[indicies[i]].Vertex, loops[indicies[i + (normal ? 1 : 2)]].Vertex, loops[indicies[i + (normal ? 2 : 1)]].Vertex, Faces[j].Material);
                    }
                }
            }

            return quadMesh;
        }

        /// <summary>
        /// Unlike ToQuads, quads here are split into triangles as well, by the ear clipping
        /// triangulator.
        /// </summary>
        public BMesh ToTriangles(SandboxLib.Cache.IGCFreeOwner owner)
        {
            // Every face becomes triangles. Triangles flip as in ToQuads, and quads and larger
            // polygons are ear clipped with the winding reversed for flipped faces.
            var quadMesh = BMesh.Create(owner, this.Name, this.PatternProcessObject);

            //put the BMesh point positions into a tri/quad? buffer
            for (var j = 0; j < Faces.Count; j++)
            {
                var loops = Faces[j].Loops;
                var normal = Faces[j].IsNotFlipped;

                if (loops.Count < 3)
                {
                    continue;
                }

                if (loops.Count == 3)
                {
                    quadMesh.AddFace(loops[0].Vertex, loops[normal ? 1 : 2].Vertex, loops[normal ? 2 : 1].Vertex, Faces[j].Material);
                }
                else
                {
                    IList<ushort> indicies = CodeModel._2_0.EarClippingTriangulator.Triangulate(loops);
                    if (indicies == null)
                        continue;

                    //add to builder in order
                    for (var i = 0; i < indicies.Count; i += 3)
                    {
                        quadMesh.AddFace(loops[indicies[i]].Vertex, loops[indicies[i + (normal ? 1 : 2)]].Vertex, loops[indicies[i + (normal ? 2 : 1)]].Vertex, Faces[j].Material);
                    }
                }
            }

            return quadMesh;
        }
        #endregion


        #region Model Extraction

        /// <summary>
        /// 2 verticies per edge.
        /// </summary>
        /// <returns></returns>
        public VertexBuffer CreateEdgeBuffer(object lockObj)
        {
            // The vertex list lives in a temporary owner. The buffer is sized to the vertices
            // actually written, and null is returned when there are none.
            lock (lockObj)
            {
                using (var owner = new SandboxLib.Cache.GCFreeOwner())
                {
                    var estVertCount = Edges.Count * 2;
                    var vertList = OpenList<VertexPositionColour>.Create(owner, estVertCount, true);
                    CreateEdgeBufferVerts(vertList);

                    VertexBuffer buffer = null;

                    if (vertList.Count > 0)
                    {
                        buffer = new VertexBuffer(DI.Import<GraphicsDevice>(), typeof(VertexPositionColour),
                            vertList.FilledLength, BufferUsage.None);
                        buffer.SetData(vertList.InternalArray, 0, vertList.FilledLength);
                    }

                    return buffer;
                }
            }
        }

        /// <summary>
        /// Draws one line per edge in mesh-local coordinates. Reading edges from the face loops
        /// into a set drops edges that no face uses, and the set counts an edge once even when
        /// several faces share it.
        /// </summary>
        private void CreateEdgeBufferVerts(OpenList<VertexPositionColour> vertList)
        {


            HashSet<BEdge> edgesToConsider;
            bool isTempEdgeStore = false;


            if (edgeBufferShouldFindActualEdges == true)
            {
                //if the edge buffer should find actual edges, collect them from the faces.
                edgesToConsider = SortedCacheExtensions.GetHashSet<BEdge>(Faces.Count * 4);
                isTempEdgeStore = true;

                //fixup duplicate edges.
                foreach (var face in Faces)
                {
                    foreach (var loop in face.Loops)
                    {
                        edgesToConsider.Add(loop.Edge);
                    }
                }
            }
            else
            {
                edgesToConsider = this.Edges;
            }

            // The flag is reset here, so the face-derived edge mode lasts for one build only.
            edgeBufferShouldFindActualEdges = null;


            int expectedVertCount = 0;

            foreach (var edge in edgesToConsider)
            {
                //has to be a list to scale. a line to separate faces.
                LineArrowVis.CreateLine(ref vertList, edge.Vertex1.Position.Value, edge.Vertex2.Position.Value,
                    Color.WhiteSmoke);
                expectedVertCount += 2;
            }

            // Only the set taken from the sorted cache is freed; the Edges set belongs to the
            // mesh.
            if (isTempEdgeStore)
            {
                edgesToConsider.SortedFree();
            }
        }


        /// <summary>
        /// The estimate is two vertices per seam loop; for example, two seams of five loops each
        /// give 20. The cached list is freed once SetData has copied the data into the buffer.
        /// </summary>
        public VertexBuffer CreateSeamBuffer(object lockObj)
        {
            lock (lockObj)
            {
                var estVertCount = Seams.Sum(s => s.Loops.Length) * 2;
                var vertList = SortedCacheExtensions.GetOpenList<VertexPositionColour>(estVertCount, true);
                CreateSeamBufferVerts(vertList);


                VertexBuffer buffer = null;
                if (vertList.Count > 0)
                {
                    buffer = new VertexBuffer(DI.Import<GraphicsDevice>(), typeof(VertexPositionColour), vertList.FilledLength, BufferUsage.None);
                    buffer.SetData(vertList.InternalArray, 0, vertList.FilledLength);

                }

                vertList.SortedFree();

                return buffer;
            }
        }

        /// <summary>
        /// Draws one red line for the edge under each seam loop, in mesh-local coordinates, unlike
        /// UserVis_Seams, which transforms its lines to world space.
        /// </summary>
        private void CreateSeamBufferVerts(OpenList<VertexPositionColour> vertList)
        {


            foreach (var seam in Seams)
            {
                foreach (var loop in seam.Loops)
                {
                    var edge = loop.edgeLoop.Edge;
                    //has to be a list to scale. a line to separate faces.
                    LineArrowVis.CreateLine(ref vertList, edge.Vertex1.Position.Value, edge.Vertex2.Position.Value,
                       Color.Red);
                }
            }
        }
        #endregion


        #region Operations

        /// <summary>
        /// Reverses the winding flag of every face and negates every vertex normal. Each point in
        /// Vertices is negated once, even when several faces share it, so calling this twice
        /// restores the mesh.
        /// </summary>
        public void FlipFaces()
        {
            //go through all faces, toggle isnotflipped
            foreach (var face in Faces)
            {
                face.IsNotFlipped = !face.IsNotFlipped;
            }

            //go through all verts, flip normals
            foreach (var vert in Vertices)
            {
                vert.Normal *= -1;
            }
        }


        /// <summary>
        /// With forceFlip, each face's flag is toggled before ApplyFlip acts on it.
        /// </summary>
        public void ApplyFacesFlip(bool forceFlip = false)
        {
            foreach (var face in Faces)
            {
                if (forceFlip)
                    face.IsNotFlipped = !face.IsNotFlipped;

                face.ApplyFlip();
            }
        }

        /// <summary>
        /// Removes duplicate materials by Id and keeps first-seen order. For faces using A, B, A
        /// the result is [A, B] and the map is {A.Id: 0, B.Id: 1}. A face with a null Material
        /// throws.
        /// </summary>
        public List<BMaterial> GetMaterials(out Dictionary<object, int> indexedMaterials)
        {
            indexedMaterials = new Dictionary<object, int>();

            var result = new List<BMaterial>();
            HashSet<object> visitedMaterials = new HashSet<object>();
            foreach (var face in Faces)
            {
                if (!visitedMaterials.Contains(face.Material.Id))
                {
                    indexedMaterials.Add(face.Material.Id, result.Count);
                    result.Add(face.Material);
                    visitedMaterials.Add(face.Material.Id);
                }
            }

            return result;
        }


        /// <summary>
        /// Smooth normals: each vertex sums the normals of every face using it, and the sum is then
        /// normalised in place.
        /// </summary>
        public void CalculateNormals()
        {
            //clear all vertex normals
            foreach (var vert in Vertices)
            {
                vert.Normal = Vector3.Zero;
            }

            foreach (var face in Faces)
            {
                var normal = face.CalculateNormal();
                foreach (var loop in face.Loops)
                {
                    loop.Vertex.Normal += normal;
                }
            }


            foreach (var vert in Vertices)
            {
                Vector3Ext.TryNormalize(vert.Normal, out vert.Normal);
            }

        }


        /// <summary>
        /// Flat normals written onto shared points: a point used by several faces ends up with the
        /// normal of the last face visited.
        /// </summary>
        public void CalculateFlatNormals()
        {
            foreach (var face in Faces)
            {
                var normal = face.CalculateNormal();
                foreach (var loop in face.Loops)
                {
                    loop.Vertex.Normal = normal;
                }
            }
        }

        /// <summary>
        /// A null Vertices set yields and caches a unit box from 0 to 1. An empty set leaves min at
        /// float.MaxValue and max at float.MinValue.
        /// </summary>
        public BoundingBox CalculateBoundingBox()
        {
            if (Vertices == null)
            {
                return (AABB = new BoundingBox(Vector3.Zero, Vector3.One)).Value;
            }

            Vector3 min = new Vector3(float.MaxValue);
            Vector3 max = new Vector3(float.MinValue);

            foreach (var vert in Vertices)
            {
                min = Vector3.Min(min, vert.Position.Value);
                max = Vector3.Max(max, vert.Position.Value);
            }


            var result = new BoundingBox(min, max);

            AABB = result;
            return result;
        }


        /// <summary>
        /// AABB is reset only by Clear, so after any edit call CalculateBoundingBox to refresh it.
        /// </summary>
        public BoundingBox GetOrCreateAABB()
        {
            if (!AABB.HasValue)
            {
                return CalculateBoundingBox();
            }
            return AABB.Value;
        }

        /// <summary>
        /// Recomputes the box on every call and overwrites the cached AABB.
        /// </summary>
        public Vector3 CalculateCenter()
        {
            return CalculateBoundingBox().GetCenter();
        }


        /// <summary>
        /// A triangle or quad becomes a fan around the average of its points; for a quad v0 to v3
        /// that gives (v0,v1,c), (v1,v2,c), (v2,v3,c) and (v3,v0,c). Larger polygons are ear
        /// clipped, and null is returned with the mesh unchanged when that fails. New faces are
        /// appended at the end, and later face indices shift down by one.
        /// </summary>
        [AlgorithmVisualisation]
        public BFace[] SubDivideFace(int faceIndex)
        {
            var face = Faces[faceIndex];
            var loops = face.Loops;
            if (loops.Count < 3)
            {
                return null; //this is a line or a point, can't triangulate
            }

            if (loops.Count == 3 || loops.Count == 4) //tri or quad: insert a new point - we can do this simply and directly
            {
                // Only the face is taken out of Faces; its loops stay attached to their edges.
                Faces.RemoveAt(faceIndex);

                //get position for new center point
                VertexPoint newMeanPoint = VertexPoint.Avg(loops);
                AddVertex(newMeanPoint);

                BFace[] result = new BFace[loops.Count];
                for (int i = 0; i < loops.Count; i++)
                {
                    var newLoopFace = AddFace(loops[i].Vertex, loops[(i + 1) % loops.Count].Vertex, newMeanPoint, face.Material, true);
                    result[i] = newLoopFace;
                }

                return result;
            }
            else //subdivide a polygon using triangulation
            {
                var triIndicies = CodeModel._2_0.EarClippingTriangulator.Triangulate(loops);
                if (triIndicies == null)
                {
                    return null;
                }

                Faces.RemoveAt(faceIndex);
                BFace[] result = new BFace[triIndicies.Count / 3];
                for (int i = 0; i < triIndicies.Count; i += 3)
                {
                    var newFace = AddFace(loops[triIndicies[i]].Vertex, loops[triIndicies[i + 1]].Vertex, loops[triIndicies[i + 2]].Vertex, face.Material, true);
                    result[i / 3] = newFace;
                }

                return result;
            }


            //add face should add the edges in this case - reolacing old boundary edges
        }


        #region Flood Fill - Traverse a mesh from neightbour to neightbour cleanly.

        /// <summary>
        /// Collects the connected component that contains startFace into a new mesh. The faces are
        /// shared, and the visited set stops faces reached twice from being added twice.
        /// </summary>
        BMesh FloodFill(SandboxLib.Cache.IGCFreeOwner owner, BFace startFace)
        {
            var floodMesh = BMesh.Create(owner, this.Name, this.PatternProcessObject);

            HashSet<BFace> filledFaces = new HashSet<BFace>();
            Stack<BFace> seedQueue = new Stack<BFace>();
            seedQueue.Push(startFace);

            while (seedQueue.Count > 0)
            {
                //add this to mesh
                var nextFloodFace = seedQueue.Pop();

                if (!filledFaces.Contains(nextFloodFace))
                {
                    floodMesh.AddFace(nextFloodFace);
                    filledFaces.Add(nextFloodFace);

                    foreach (var neighbourFaces in nextFloodFace.NeighbourFaces())
                    {
                        seedQueue.Push(neighbourFaces.Face);
                    }
                }
            }

            return floodMesh;
        }
        #endregion

        #endregion



        /// <summary>
        /// Replaces the transform held by the World container.
        /// </summary>
        public void SetWorld(SRTMatrix world)
        {
            this.World.Transform = world;
        }

        //from a list of texcoords, return the summed edge directions at each vertex
        public Dictionary<VertexPoint, Vector2> GetBoundaryPoint2dDirDeltas(List<Vector2> texCoordPositions, PathBuilder builder)
        {
            // Each edge whose two points are both indexed by the builder gives a texture-space
            // direction. Every vertex gathers the directions pointing from its neighbours towards
            // itself: for P(0,0) with neighbours L(-1,0) and R(1,0), the contributions (1,0) and
            // (-1,0) sum to zero.
            Dictionary<VertexPoint, Vector2> dirs = new Dictionary<VertexPoint, Vector2>();

            //for each edge, get the dir, store it with (by?) points.

            foreach (var edge in Edges)
            {
                ushort vertIndex1;
                ushort vertIndex2;
                if (builder.VertexIndices.TryGetValue(edge.Vertex1, out vertIndex1) && builder.VertexIndices.TryGetValue(edge.Vertex2, out vertIndex2))
                {
                    var dirVert1ToVert2 = Vector2Ext.DirFromTo(texCoordPositions[vertIndex1], texCoordPositions[vertIndex2]);

                    AddOrUpdateDirDelta(dirs, edge.Vertex1, -dirVert1ToVert2);
                    AddOrUpdateDirDelta(dirs, edge.Vertex2, dirVert1ToVert2);
                }
            }

            return dirs;
        }

        /// <summary>
        /// Adds the delta to the running sum for the point, starting a new entry on first sight.
        /// </summary>
        void AddOrUpdateDirDelta(Dictionary<VertexPoint, Vector2> dirs, VertexPoint point, Vector2 dirDelta)
        {
            Vector2 dir;
            if (dirs.TryGetValue(point, out dir))
            {
                dirs[point] = dir + dirDelta;
            }
            else
            {
                dirs.Add(point, dirDelta);
            }
        }

        #region UserVis

        /// <summary>
        /// Only when visualisation is on, builds a model of the piece and disposes of it at once.
        /// </summary>
        void VisMeshAndSeams(BMesh bmesh2, HashSet<BEdge> edges, Sandbox.Visualisation.MethodVisualisationPoint vis)
        {
            if (VisualisationCore.On)
            {
                var blue = new BlankTexture(Color.Blue);
                var white = new BlankTexture(Color.White);
                using (var owner = new SandboxLib.Cache.GCFreeOwner())
                {
                    using (var model = bmesh2.ToModel(owner, SandboxLib.Foundations.Atom.UpdateRenderLock, false, false))
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Builds the visited faces in a temporary mesh textured orange, and the current face alone
        /// in red when the list gave no model or green when it did.
        /// </summary>
        static void VisMeshAndSeams(BFace face, List<BFace> visList, HashSet<BEdge> edges, Sandbox.Visualisation.MethodVisualisationPoint vis)
        {
            if (VisualisationCore.On)
            {
                using (var owner = new SandboxLib.Cache.GCFreeOwner())
                {
                    var bmesh2 = BMesh.Create(owner, "", null, 1);

                    foreach (var f in visList)
                    {
                        bmesh2.AddFace(f);
                    }

                    var model = bmesh2.ToModel(owner, SandboxLib.Foundations.Atom.UpdateRenderLock, false, false);
                    if (model != null)
                    {
                        lock (SandboxLib.Foundations.Atom.UpdateRenderLock)
                        {
                            model.OdeType.Texture = new BlankTexture(Color.Orange);
                        }
                    }

                    var faceMesh = BMesh.Create(owner, "", null, 1);
                    faceMesh.AddFace(face);
                    var faceModel = faceMesh.ToModel(owner, SandboxLib.Foundations.Atom.UpdateRenderLock, false, false);
                    faceModel.OdeType.Texture = new BlankTexture(model == null ? Color.Red : Color.Green);
                    faceModel.Dispose();

                    if (model == null)
                    {
                        return;
                    }

                    model.Dispose();
                }
            }
        }

        /// <summary>
        /// Builds a one-face mesh from the loop's parent face and converts it, using this mesh as
        /// the lock object.
        /// </summary>
        void VisSeam(Sandbox.Visualisation.MethodVisualisationPoint vis, BLoop loop, Color brush)
        {
            if (VisualisationCore.On)
            {
                using (var ownr = new SandboxLib.Cache.GCFreeOwner())
                {

                    var disconnectedMesh = BMesh.Create(ownr, "", PatternProcessObject, 50);

                    disconnectedMesh.AddFace(loop.ParentFace);
                    disconnectedMesh.ToModel(ownr, this, false, false);
                }
            }
        }

        /// <summary>
        /// Converts each connected component to a model, using this mesh as the lock object.
        /// </summary>
        void VisMeshesAfterSeamSplit(Sandbox.Visualisation.MethodVisualisationPoint vis, BLoop loop, Color brush)
        {
            if (VisualisationCore.On)
            {
                using (var ownr = new SandboxLib.Cache.GCFreeOwner())
                {
                    var meshes = SplitByBoundaries(ownr);

                    foreach (var m in meshes)
                    {
                        m.ToModel(ownr, this, false, false);
                    }
                    
                }
            }
        }

        /// <summary>
        /// Seam lines are transformed into world space on the CPU, so they are drawn with an
        /// identity world matrix. The split mesh is drawn twice with its own world: solid blue
        /// without culling, then a white wireframe. LineList draws one line per pair of vertices,
        /// so the primitive count is half the vertex count.
        /// </summary>
        void UserVis_Seams(SandboxLib.Cache.IGCFreeOwner owner, SandboxLib.Render.VisualisationContainer vc, BMesh splitMesh, HashSet<BEdge> seamEdges)
        {
            if (vc == null)
            {
                return;
            }

            var world = splitMesh.World.Transform.Transform;

            //seam lines, in world space
            var seamVerts = new List<VertexPositionColour>();
            foreach (var edge in seamEdges)
            {
                LineArrowVis.CreateLine(ref seamVerts, Vector3.Transform(edge.Vertex1.Position.Value, world.value), Vector3.Transform(edge.Vertex2.Position.Value, world.value), Color.Red);
            }

            VertexBuffer seamBuffer = null;
            if (seamVerts.Count > 0)
            {
                // The GPU buffer is created under the container's render lock.
                lock (vc.UpdateRenderLock)
                {
                    seamBuffer = new VertexBuffer(DI.Import<GraphicsDevice>(), typeof(VertexPositionColour), seamVerts.Count, BufferUsage.None);
                    seamBuffer.SetData(seamVerts.ToArray());
                }
            }

            var model = splitMesh.ToModel(owner, vc.UpdateRenderLock, false, false);
            if (model != null)
            {
                model.world = world;
            }

            vc.Add("Visualisation of Mesh creating from splitting along UV Seams", (IMessageRenderer r) =>
            {
                if (model != null)
                {
                    //the mesh in blue, with its wireframe on top in white
                    model.OdeType.Texture = vc.BlueTex;
                    r.WithStates(null, null, RasterizerState.CullNone, () =>
                    {
                        model.Draw(r, null, false);
                    });

                    model.OdeType.Texture = vc.WhiteTex;
                    r.WithStates(null, null, RasterizerStates.WireFrameBias, () =>
                    {
                        model.Draw(r, null, false);
                    });
                }

                if (seamBuffer != null)
                {
                    r.WithStates(BlendState.Opaque, DepthStencilState.None, RasterizerState.CullNone, () =>
                    {
                        r.SetShaderVariant(ShaderVariants.VertexColour);
                        ((IEffectGlobalType)r).ShaderGlobal_World = Matrix.Identity;
                        r.EachShaderPassApply(() =>
                        {
                            r.Device.SetVertexBuffer(seamBuffer);
                            r.Device.DrawPrimitives(PrimitiveType.LineList, 0, seamBuffer.VertexCount / 2);
                        });
                    });
                }
            });
        }
        #endregion

        #region Seam Stuff
        /// <summary>
        /// Note: this is a rare case in quad meshes.
        /// </summary>
        /// <param name="singularities"></param>
        private void HandleUVSeamSingularities(Dictionary<VertexPoint, SingularityInfo> singularities)
        {
            //go through all singularities
            foreach (var kv in singularities)
            {
                // For each replacement edge, the walk goes round the vertex's old disk cycle and
                // re-points each following edge at the replacement point, stopping at the next
                // replaced edge, which starts the other half.
                var vertKey = kv.Key;
                var replacementInfo = kv.Value;

                //prevent editing your own collection and process them
                var oldSet = new HashSet<BEdge>(replacementInfo.Replacements.Select(r => r.OldEdge));

                foreach (var replacement in replacementInfo.Replacements)
                {
                    var oldEdge = replacement.OldEdge;
                    //we want to set all this this disk cycle.
                    foreach (var diskCycleEdge in replacementInfo.OldDiskCycleForEdge(oldEdge, vertKey))
                    {
                        //we've already done the first edge, don't want to change it back.
                        if (diskCycleEdge == oldEdge)
                            continue;

                        if (oldSet.Contains(diskCycleEdge))
                        {
                            //we reached the other half
                            break;
                        }


                        BEdge newEdge;
                        VertexPoint sharedPoint;

                        // The new edge keeps the singular vertex's slot: if it was Vertex1, the
                        // replacement point comes first.
                        if (diskCycleEdge.Vertex1 == vertKey)
                        {
                            sharedPoint = diskCycleEdge.Vertex2;
                            newEdge = GetOrAddEdge(replacement.NewPointWithNewEdge, sharedPoint);

                        }
                        else
                        {
                            sharedPoint = diskCycleEdge.Vertex1;
                            newEdge = GetOrAddEdge(sharedPoint, replacement.NewPointWithNewEdge);
                        }



                        //replace edges (if any) on these loops on the vertices
                        foreach (var loop in diskCycleEdge.RadialCycleLoops)
                        {
                            // Loops that start at the singular vertex take the new point as their
                            // vertex; loops that end there keep the shared point and take the new
                            // point as the far end. The walk stops at the first loop that touches
                            // neither.
                            if (loop.Vertex == vertKey)
                            {
                                loop.ReplaceEdge(newEdge, replacement.NewPointWithNewEdge, true, sharedPoint, this);
                            }
                            else if (loop.LLNext().Vertex == vertKey)
                            {
                                loop.ReplaceEdge(newEdge, sharedPoint, true, replacement.NewPointWithNewEdge, this);
                            }
                            else
                                break;   //when the looping goes around a cycle

                            //vertices and edges should always be in cw/ccw dir around the same manifold cycle

                        }
                    }
                }

                //we haven't left the old point dangling because theres already connceting edges around all points we need
            }
        }

        #endregion

        /// <summary>
        /// Holds the edges around a singular vertex as they were before splitting, and the
        /// replacements made there.
        /// </summary>
        public class SingularityInfo
        {
            public readonly List<BEdge> OldDiskCycle;
            public readonly List<SingularityReplacementInfo> Replacements;

            public SingularityInfo(List<BEdge> OldDiskCycle)
            {
                this.OldDiskCycle = OldDiskCycle;
                Replacements = new List<SingularityReplacementInfo>();
            }

            //walks the disk cycle once around, starting at the given edge
            public IEnumerable<BEdge> OldDiskCycleForEdge(BEdge oldEdge, VertexPoint diskPoint)
            {
                // The edge must be in OldDiskCycle. With four edges and oldEdge at index 2, the
                // walk yields the edges at 3, 0 and 1 after it, wrapping by modulo, and ends
                // before returning to 2.
                int startIndex = OldDiskCycle.IndexOf(oldEdge);
                int n = startIndex;
                do
                {
                    yield return OldDiskCycle[n % OldDiskCycle.Count];
                    n++;
                } while (n % OldDiskCycle.Count != startIndex);
            }
        }

        /// <summary>
        /// Pairs an edge that is being replaced with the new point that takes the singular vertex's
        /// place along it.
        /// </summary>
        public class SingularityReplacementInfo
        {
            public readonly BEdge OldEdge;
            public readonly VertexPoint NewPointWithNewEdge;

            public SingularityReplacementInfo(BEdge OldEdge, VertexPoint NewPointWithNewEdge)
            {
                this.OldEdge = OldEdge;
                this.NewPointWithNewEdge = NewPointWithNewEdge;
            }
        }

    }

}
