using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace SandboxLib.AI
{
    public class JumpPointSearchPathfind : JumpPointSearchPathfindBASE
    {
        private List<Point> neighbors = new List<Point>();

        public JumpPointSearchPathfind(int width, int height) : base(width, height)
        {
            
        }

        [Sandbox.Visualisation.AlgorithmVisualisation]
        public List<Point> FindPath(Point startPoint, Point endPoint, Func<int, int, bool> isWalkableAt, Func<int, int, bool> isDiagNeighbourWalkableAt = null)
        {
            // Bumping SearchNumber makes GetNode reset each node from an earlier search when it is
            // first touched, so the grid is never cleared in bulk.
            SearchNumber++;
            startNode = GetNode(startPoint);
            endNode = GetNode(endPoint);
            this.isWalkableAt = isWalkableAt;
            // When no separate diagonal test is given, the walkability test serves for both.
            this.isDiagNeighbourWalkableAt = isDiagNeighbourWalkableAt ?? isWalkableAt;

            openList.Clear();

            // push the start node into the open list
            openList.Add(startNode);
            CubeVisShow(startPoint, "Start", Color.Blue);
            CubeVisShow(endPoint, "End", Color.Green);
            // while the open list is not empty
            var timeout = 0;
            while (openList.Count > 0)
            {
                // pop the position of node which has the minimum `f` value.
                var node = openList.First();
                openList.Remove(node);
                node.State = NodeState.Closed;

                if (node == endNode)
                {
                    // backtrace yields only jump points, and expandPath fills in the cells between
                    // them.
                    return expandPath(backtrace(endNode));
                }

                IdentifySuccessors(node);
                timeout++;
                // After 50 expanded nodes the search gives up and returns null, exactly as if no
                // path existed.
                if (timeout >= 50)
                {
                    break;
                }
            }

            // fail to find the path
            return null;
        }

        private void IdentifySuccessors(Node node)
        {
            var endX = endNode.X;
            var endY = endNode.Y;
            int nx = node.X, ny = node.Y;
            // px,py is the node itself, so Jump reads each neighbour's offset from this node as
            // its direction.
            var px = nx;
            var py = ny;
            // directed pruning: can ignore most neighbors, unless forced.
            FindNeighbors(node ,ref neighbors);
            for (int i = 0, l = neighbors.Count; i < l; i++) {
                var tile = neighbors[i];
                // get a jump point
                var jumpNode = Jump(tile.X, tile.Y, px, py);
                if (jumpNode != null) {
                    int jx = jumpNode.X;
                    int jy = jumpNode.Y;
                    var jumpNodeTile = GetNode(jx, jy);
                    // Jump points that are already closed are not revisited.
                    if (jumpNodeTile.State == NodeState.Closed)
                        continue;
                    // find octile distance from current node to jump point
                    var distance = Heuristic.octile(Math.Abs(jx - nx), Math.Abs(jy - ny));
                    var ng = node.g + distance; // next `g` value

                    // A node reached for the first time, or by a cheaper route, takes this node as
                    // its parent. An open node leaves the sorted open list while its f changes.
                    if (jumpNodeTile.State == NodeState.Untested || ng < jumpNodeTile.g) {
                        openList.Remove(jumpNodeTile);
                        jumpNodeTile.g = ng;
                        // h uses the heuristic field (manhattan), while g above accumulates octile
                        // distances.
                        jumpNodeTile.h = heuristic(Math.Abs(jx - endX), Math.Abs(jy - endY));
                        jumpNodeTile.f = jumpNodeTile.g + jumpNodeTile.h;
                        jumpNodeTile.parent = node;
                        CubeVisShow(new Point(jumpNodeTile.X, jumpNodeTile.Y), "jumpNode", Color.Silver);
                        openList.Add(jumpNodeTile);
                        jumpNodeTile.State = NodeState.Open;

                    }
                }
            }
        }
    }
}
