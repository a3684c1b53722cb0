using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;

using SandboxLib;

using CodeModel._2_0;

using Ode.Model;

using Sandbox.Visualisation;

namespace CodeModel.Blockly.Models.Compose {
    /// <summary>
    /// Ordered chain of triangle intersections forming a hole between two meshes.
    /// </summary>
    public class AdjHole {
        public readonly List<ComposeCSG.AdjTriIntersection> Points; //Arrange such that first point in this list is on p.adjMesh, and the second is on p.otherAdjMesh and the hole order (if it exists) is in the same direction  as the first mesh
        public List<VertexPoint> VertexPoints;
        public HashSet<VertexPoint> AllVertexPoints;

        /// <summary>
        /// Closed when the first intersection's start matches the last one's end; needs at least
        /// two entries.
        /// </summary>
        public bool IsJoinedUp => Points.Count > 1 && Points[0].intersectionPoint1.value.Is(Points.Last().intersectionPoint2.value);

        public AdjHole() {
            Points = new List<ComposeCSG.AdjTriIntersection>();
        }

        //creates a new set of vertex points in CreateNewSetOfVertexPoints, so its only useful for the first meshes that intersect.
        [AlgorithmVisualisation]
        public void CreateNewSetOfVertexPoints(CSGMesh csgMesh) {
            // VertexPoints is replaced on each call, while AllVertexPoints keeps accumulating
            // across calls.
            VertexPoints = new List<VertexPoint>();
            if (AllVertexPoints==null) {
                AllVertexPoints = new HashSet<VertexPoint>();
            }
            foreach (var p in Points) {
                var otherBuffer = p.CSGMesh.GetFinalMeshBuffer();
                // Each intersection names a triangle by its first index; the next two indices are
                // its other corners.
                var otherVertPoint1 = otherBuffer.Builder.GetIndexedVertex(p.indicieStartIndex);
                var otherVertPoint2 = otherBuffer.Builder.GetIndexedVertex(p.indicieStartIndex + 1);
                var otherVertPoint3 = otherBuffer.Builder.GetIndexedVertex(p.indicieStartIndex + 2);
                // Normal is interpolated on the other mesh's triangle at the intersection point.
                var othernormal = SandboxLib.Vector3Ext.InterpolateNormal(otherVertPoint1.Position.Value, otherVertPoint2.Position.Value, otherVertPoint3.Position.Value, otherVertPoint1.Normal, otherVertPoint2.Normal, otherVertPoint3.Normal, p.intersectionPoint1.value);

                // Picks this mesh's face for the intersection, whichever side it is recorded on;
                // an out-of-range index gives null.
                var friendlyFace = csgMesh.FinalMesh.Faces.ElementAtOrDefault(csgMesh == p.CSGMesh ? p.BMeshFaceIndex : p.OtherFaceIndex); 

                //probably a tangental face (same normal on both objects)).
                var friendlyVertex = friendlyFace?.Loops[0].Vertex;

                var v = VertexPoint.Create(csgMesh.Owner, p.intersectionPoint1);

                //Set aside the normal for later
                v.Normal = othernormal;

                //override with friendly face if we found one (as we want this one for uvs etc.)
                if (friendlyVertex != null) {
                    v.Bones = friendlyVertex.Bones;
                    v.BlendWeights = friendlyVertex.BlendWeights;
                }

                VertexPoints.Add(v);
                AllVertexPoints.Add(v);
            }
        }

        private void VisPointsAndNormals(MethodVisualisationPoint vis, List<VertexPoint> vertexPoints, BMeshBuffer buffer, List<VertexPoint> visRefPoints) {
        }

        public override string ToString() {
            return $"{Points.Count} Points, P1 {Points.FirstOrDefault()?.intersectionPoint1}, P2 {Points.LastOrDefault()?.intersectionPoint2}";
        }
    }
}
