namespace SandboxLib.AI {
    using System.Collections.Generic;

    using Microsoft.Xna.Framework;

    public class Node {
        public NodeState State = NodeState.Untested;
        public int X;
        public int Y;
        public int SearchNumber;

        public float h;
        public float g;
        public float f;

        public bool tested;

        public Node parent;

        public Node(int x, int y, int searchNumber) {
            X = x;
            Y = y;
            SearchNumber = searchNumber;
        }

        public void Reset(int searchNumber) {
            SearchNumber = searchNumber;
            h = g = f = 0;
            State = NodeState.Untested;
            tested = false;
            parent = null;
        }
    }

    /// <summary>
    /// Returns 0 only for the same instance, so the SortedSet keeps distinct nodes with equal f
    /// rather than treating them as duplicates: equal f is ordered by position.
    /// </summary>
    public class NodeComparer : IComparer<Node> {
        public int Compare(Node nodeA, Node nodeB) {
            return nodeA != nodeB ? nodeA.f != nodeB.f ? nodeA.f.CompareTo(nodeB.f) : nodeA.X != nodeB.X ? nodeA.X.CompareTo(nodeB.X) : nodeA.Y.CompareTo(nodeB.Y) : 0;
        }
    }
}
