/*
 * Collects triangles from an AdjMesh into a flat vertex list and a 16-bit index list, and keeps a
 * running bounding box of the added positions. A vertex is reused whenever the same AdjMeshPoint
 * has already been added. Callers feed faces through AddFace with one shared point-to-index
 * dictionary. They then turn the finished lists into an engine mesh with ToMesh, or into a model
 * instance with ToModel.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using BEPUphysics;


using SandboxLib;
using SandboxLib.Foundations;
using SandboxLib.Cache;
using SandboxLib.Animation;
using SandboxLib.MathSpace;


using Ode.Model;


using CodeModel._2_0;
using CodeModel.Blockly.Models.Splines;
using CodeModel.Blockly.Models.Compose;
using CodeModel.Blockly.Models.Blocks;


namespace CodeModel.Blockly.Models {
    public class AdjMeshBuffer {
        public readonly AdjMesh Mesh;
        public readonly List<Vector3> Vertices;
        public readonly List<ushort> Indicies;
        public List<int> FaceEdgeNeighbourFaceIndices;
        public List<int> FaceEdgeNeighbourEdgeIndices;
        private readonly bool addFaceInfo;
        /// <summary>
        /// Only created when the constructor gets addFaceInfo true; otherwise it stays null.
        /// </summary>
        public readonly List<AdjMeshFaceAdditionalInfo> ExtraFaceInfo;

        /// <summary>
        /// Min starts at float.MaxValue and max at float.MinValue, so the first added position
        /// replaces both. With no vertices added, the box keeps these inverted bounds.
        /// </summary>
        Vector3 aabbMinValue = new Vector3(float.MaxValue);
        Vector3 aabbMaxValue = new Vector3(float.MinValue);
        bool aabbIsDirty = true;
        BoundingBox aabb;
        /// <summary>
        /// Rebuilt from the running min and max only after a new vertex has changed them since the
        /// last read.
        /// </summary>
        public BoundingBox AABB {
            get {
                if (aabbIsDirty) {
                    aabb = new BoundingBox(
                        aabbMinValue,
                        aabbMaxValue);
                    aabbIsDirty = false;
                }
                return aabb;
            }
        }

        public AdjMeshBuffer(AdjMesh mesh, bool addFaceInfo=false) {
            this.Mesh = mesh;
            Vertices = new List<Vector3>();
            Indicies = new List<ushort>();
            this.addFaceInfo = addFaceInfo;
            if (addFaceInfo) {
                ExtraFaceInfo = new List<AdjMeshFaceAdditionalInfo>();
            }
        }

        /// <summary>
        /// The same dictionary must be passed for every face of this buffer, because it maps a
        /// point to its existing slot. A point seen before keeps its index and leaves the bounding
        /// box alone. Returns the index count divided by three, taken before appending, so with six
        /// indices stored the new face is number 2.
        /// </summary>
        public int AddFace(AdjMeshPoint p1, AdjMeshPoint p2, AdjMeshPoint p3, Dictionary<AdjMeshPoint, ushort> vertexIndices) {
            ushort v1;
            if (!vertexIndices.TryGetValue(p1, out v1)) {
                v1 = (ushort)Vertices.Count;
                Vertices.Add(p1.Point.Position);
                vertexIndices.Add(p1, v1);

                aabbMinValue = Vector3.Min(p1.Point.Position, aabbMinValue);
                aabbMaxValue = Vector3.Max(p1.Point.Position, aabbMaxValue);
                aabbIsDirty = true;
            }
            ushort v2;
            if (!vertexIndices.TryGetValue(p2, out v2)) {
                v2 = (ushort)Vertices.Count;
                Vertices.Add(p2.Point.Position);
                vertexIndices.Add(p2, v2);

                aabbMinValue = Vector3.Min(p2.Point.Position, aabbMinValue);
                aabbMaxValue = Vector3.Max(p2.Point.Position, aabbMaxValue);
                aabbIsDirty = true;
            }
            ushort v3;
            if (!vertexIndices.TryGetValue(p3, out v3)) {
                v3 = (ushort)Vertices.Count;
                Vertices.Add(p3.Point.Position);
                vertexIndices.Add(p3, v3);

                aabbMinValue = Vector3.Min(p3.Point.Position, aabbMinValue);
                aabbMaxValue = Vector3.Max(p3.Point.Position, aabbMaxValue);
                aabbIsDirty = true;
            }

            int faceIndex = Indicies.Count / 3;
            Indicies.Add(v1);
            Indicies.Add(v2);
            Indicies.Add(v3);

            return faceIndex;
        }

        public ODEMesh ToMesh(IGCFreeOwner owner, bool setBuffers=true) {
            // Vertices built here belong to the temporary owner, which is disposed after the
            // builder has produced the mesh under the caller's owner.
            using (var tempOwner = new GCFreeOwner()) {
                var builder=PathBuilder.Create(tempOwner, Vertices.Count, Indicies.Count);
                for (int i = 0; i < Vertices.Count; i++) {
                    builder.Vertices.Add(VertexPoint.Create(tempOwner, new ModelLocalVec3(Vertices[i])));
                }
                builder.Indicies.AddRange(Indicies);

                return builder.ToMesh(owner, setBuffers:setBuffers);
            }
        }

        public Ode.Model.ODEModelInstance ToModel(IGCFreeOwner owner, bool setBuffers = true) {
            var mesh = ToMesh(owner, setBuffers);
            // A null mesh from ToMesh is passed on as a null model.
            if (mesh == null) return null;
            // Wraps the single mesh in a new model and instances it at the identity world matrix.
            return (Ode.Model.ODEModelInstance)new ODEModel() {
                Meshes = { mesh }
            }.GetInstance(WorldMatrix.Identity, null);
        }
    }
}
