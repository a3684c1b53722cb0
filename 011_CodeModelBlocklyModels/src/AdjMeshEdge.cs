/*
 * Two small value types for mesh adjacency: an edge given by two AdjMeshPoint ends, and a pair of
 * a face index and an edge index.
 */
using Microsoft.Xna.Framework;

using BEPUphysics;



namespace CodeModel.Blockly.Models {
    public struct TopEdge {
        public readonly AdjMeshPoint p1;
        public readonly AdjMeshPoint p2;

        public TopEdge(AdjMeshPoint p1, AdjMeshPoint p2) {
            this.p2 = p1;
            this.p1 = p2;
        }

        public override string ToString() {
            return $"P1 {p1}, P2 {p2}";
        }
    }

    public struct TopEdgeFaceEdgeIndicies {
        public readonly int faceIndex;
        public readonly int edgeIndex;

        public TopEdgeFaceEdgeIndicies(int faceIndex, int v) {
            this.faceIndex = faceIndex;
            this.edgeIndex = v;
        }
    }

}
