/*
 * A pooled, named ring of mesh points built from a surface curve, with UV ranges and a draw
 * colour. Create takes an instance from the pool, or makes one registered with the owner, then
 * fills its point list from the surface. GetLines walks the ring as closed edges, and GetCenter
 * averages its positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;

using SandboxLib;
using SandboxLib.Cache;

using CodeModel.Blockly.Models.Splines;

using Ode.Model;
using Sandbox.Visualisation;

namespace CodeModel.Blockly.Models {
    public class AdjMeshSegment : IGCFreeMember {
        public AdjMesh Mesh;
        public string name;
        /// <summary>
        /// Searches the mesh's segment list on every read, so it is a linear scan and gives -1 if
        /// this segment is not in that list.
        /// </summary>
        public int Index => Mesh.Segments.IndexOf(this);
        public LinkedList<AdjMeshPoint> points;//Defined anticlockwise with normal facing up, where the normal is relative to the first triangle in the floor
        public UVRange[] UVRanges;
        public Color brush = Color.White;

        private AdjMeshSegment() {
            points = new LinkedList<AdjMeshPoint>();
        }

        /// <summary>
        /// Reuses existing list nodes in order, overwriting their values, and appends nodes once
        /// the list runs out, then trims any nodes left over. Refilling a 5-node list from 3 points
        /// leaves cur on node 4, so nodes are removed from the end until node 3 is last. With 0
        /// points, cur is the first node, stopAt is null and the list is emptied.
        /// </summary>
        public void SurfacePointsToLinkedList(RouteCurveData surface, ODEBone[] bones) {
            var cur = points.First;
            for (int i = 0; i < surface.Points.Count; i++) {
                var newPoint = AdjMeshPoint.Create(Owner, surface.Points[i], bones, surface.Curve.BoneWeights);
                if (cur != null) {
                    cur.Value = newPoint;
                    cur = cur.Next;
                }
                else {
                    points.AddLast(newPoint);
                }
            }
            if (cur != null) {
                var stopAt = cur.Previous;
                while (points.Last != stopAt) {
                    points.RemoveLast();
                }
            }
        }

        public Vector3 GetCenter() {
            var res = Vector3.Zero;
            if (points.Count > 0) {
                foreach (var p in points) {
                    res += p.Point.Position;
                }
                // An empty ring returns Vector3.Zero instead of dividing by zero.
                res /= points.Count;
            }
            return res;
        }


        //returns straight lines between points
        public IEnumerable<Tuple<LinkedListNode<AdjMeshPoint>, LinkedListNode<AdjMeshPoint>>> GetLines() {
            // A closed ring of edges needs at least two points.
            if (points.Count <= 1)
                throw new InvalidOperationException();

            var curSegPoint = points.First;
            while (curSegPoint != null) {
                // The last point pairs with the first, so points A, B, C give (A,B), (B,C), (C,A).
                var nextSegPoint = curSegPoint.Next ?? points.First;
                yield return new Tuple<LinkedListNode<AdjMeshPoint>, LinkedListNode<AdjMeshPoint>>(curSegPoint, nextSegPoint);

                curSegPoint = curSegPoint.Next;
            }
        }

        #region gcfree
        static readonly GCFreeMemberPool<AdjMeshSegment> Pool = new GCFreeMemberPool<AdjMeshSegment>(10_000);

        public IGCFreeOwner Owner { get; set; }

        public static AdjMeshSegment Create(IGCFreeOwner owner, AdjMesh mesh, string name, UVRange[] UVRanges, RouteCurveData surface, ODEBone[] bones) {
            var i = Pool.Get(owner);
            if (i is null) {
                i = new AdjMeshSegment();
                owner.AddMember(i);
            }

            i.Mesh = mesh;
            i.name = name;
            i.UVRanges = UVRanges;
            i.SurfacePointsToLinkedList(surface, bones);

            return i;
        }

        /// <summary>
        /// The point list is kept, so the next Create reuses its nodes in
        /// SurfacePointsToLinkedList.
        /// </summary>
        public void Clear() {
            Mesh = null;
            name = null;
            UVRanges = null;
            brush = Color.White;
        }

        public void Free() => Pool.Free(this);

        #endregion
    }
}
