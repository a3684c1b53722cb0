using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

using Microsoft.Xna.Framework;

using SandboxLib;
using SandboxLib.Cache;
using SandboxLib.MathSpace;

using BEPUphysics;

using BEPUutilities;


using CodeModel.Blockly.Models.Splines;
using CodeModel.Blockly.Models.Blocks;

using CodeModel._2_0;

using Ode.Model;

namespace CodeModel.Blockly.Models {
    /// <summary>
    /// Pooled mesh point pairing a spline point with its vertex, skin bones and weights, plus face
    /// links in both directions.
    /// </summary>
    public class AdjMeshPoint : IGCFreeMember {
        public SplinePoint Point;
        public VertexPoint VertexPoint;

        //a flattened representation of all the spline points segments/line segments (prev and next)
        public readonly List<LinkedListNode<AdjMeshPoint>> PrevSegmentPoints = new List<LinkedListNode<AdjMeshPoint>>(1); //to be clear, this actually represents a "face" which is 3 half edges (or in mathematical graph terms a directed/walk cycle, or also in our case a triangle). The half edges in our case are from the previous vertex, to the current vertex, and from the current vertex to (self.. see Next)
        public readonly List<LinkedListNode<AdjMeshPoint>> NextSegmentPoints = new List<LinkedListNode<AdjMeshPoint>>(1); //to be clear, this actually represents a "face" which is 3 half edges (or in mathematical graph terms a directed/walk cycle, or in our case a triangle). The half edges are from the previous vertex, to the current vertex, and lastly, from the current vertex to the next vertex in Next (well this one is self/me, but when used in the surface building code, its actually the next next vertex)

        private AdjMeshPoint() {

        }

        /// <summary>
        /// Passing false for the last argument drops the user point id (set to -1) and the UV
        /// island starts, so the clone is an ordinary point.
        /// </summary>
        public AdjMeshPoint Clone(IGCFreeOwner owner, Vector3? newPosition = null, bool maintainLinks = true, bool maintainIfUserPointOrUVStart=true) {
            var cloneSegPoint = Point.With(
                owner: owner,
                Position: newPosition ?? Point.Position,
                UserPointId: maintainIfUserPointOrUVStart ? Point.UserPointId : -1, //negative number means its not a user point
                UVIslandStart: maintainIfUserPointOrUVStart ? (IEnumerable<string>)Point.UVIslandStart : new string[0]
                );

            // Bones and weights are reused from this point's vertex, not copied.
            var clone=AdjMeshPoint.Create(owner, cloneSegPoint, VertexPoint.Bones, VertexPoint.BlendWeights);
            if (maintainLinks) {
                // Link lists are shared node references, so the clone points at the same
                // neighbours as the original.
                clone.PrevSegmentPoints.AddRange(PrevSegmentPoints);
                clone.NextSegmentPoints.AddRange(NextSegmentPoints);
            }
            return clone;
        }

        public override string ToString() {
            return $"Point {Point}";
        }

        #region gcfree
        /// <summary>
        /// Instances are recycled through a shared pool; after Free a point must not be used.
        /// </summary>
        static readonly GCFreeMemberPool<AdjMeshPoint> Pool = new GCFreeMemberPool<AdjMeshPoint>(100_000);

        public IGCFreeOwner Owner { get; set; }

        public static AdjMeshPoint Create(IGCFreeOwner owner, SplinePoint point, Ode.Model.ODEBone[] bones, Vector4 boneWeights) {
            var i = Pool.Get(owner);
            // A fresh instance is registered with the owner only when the pool had none to give.
            if (i is null) {
                i = new AdjMeshPoint();
                owner.AddMember(i);
            }
            i.Point = point;
            i.VertexPoint = VertexPoint.Create(owner, new ModelLocalVec3(point.Position));
            i.VertexPoint.Bones = bones;
            i.VertexPoint.BlendWeights = boneWeights;
            return i;
        }

        public void Clear() {
            Point = null;
            VertexPoint = null;
            PrevSegmentPoints.Clear(); //have to clear these too becuase its used inerasing code to mark them as deleted (as the only other way would be to scan through every single prevsegmentpoints list in the mesh)
            NextSegmentPoints.Clear();
        }

        public void Free() => Pool.Free(this);

        #endregion
    }
}
