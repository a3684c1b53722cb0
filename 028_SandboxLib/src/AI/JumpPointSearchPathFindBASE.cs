/*
 * This file holds the grid machinery for jump point search. Nodes live in a flat array indexed by
 * y*width+x; each is created on first access and reset lazily when its search stamp differs from
 * SearchNumber. Jump scans from a tile away from its parent and stops at the end node, at a tile
 * with a forced neighbour, or at a blocked tile. FindNeighbors picks the directions worth scanning
 * from a node. For the parentless start node it falls back to getNeighbors, which fills a shared
 * reusable list. Before Jump or FindNeighbors runs, the caller must set isWalkableAt,
 * isDiagNeighbourWalkableAt, endNode and SearchNumber.
 */
namespace SandboxLib.AI {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.Xna.Framework;

    public class JumpPointSearchPathfindBASE : PathfindBase
    {
        /// <summary>
        /// World units per tile, used by CubeVisShow both as the cube size and as the translation
        /// scale.
        /// </summary>
        protected const int TILE_SIZE = 50;
        protected readonly int width;

        protected readonly int height;
        /// <summary>
        /// One slot per tile at index y*width+x; a slot stays null until GetNode first touches that
        /// tile.
        /// </summary>
        protected readonly Node[] grid;
        /// <summary>
        /// Estimates the cost from a node to the end node; the constructor fixes it to manhattan.
        /// </summary>
        protected readonly Func<int, int, float> heuristic;

        /// <summary>
        /// When true, Jump sets the tested flag on every node it visits; the constructor sets it
        /// false.
        /// </summary>
        protected readonly bool trackJumpRecursion;
        /// <summary>
        /// Ordered by NodeComparer, so the node with the lowest f comes first.
        /// </summary>
        protected readonly SortedSet<Node> openList;
        protected Node startNode;
        protected Node endNode;
        /// <summary>
        /// Walkability test supplied for each search. It is the only bound on a Jump scan, so it
        /// has to answer false outside the grid before GetNode indexes the array.
        /// </summary>
        protected Func<int, int, bool> isWalkableAt;
        /// <summary>
        /// Decides whether a diagonal step may pass beside a tile. It also serves as the
        /// blocked-behind test for forced neighbours.
        /// </summary>
        protected Func<int, int, bool> isDiagNeighbourWalkableAt;
        /// <summary>
        /// Search stamp. Raising it makes every node from earlier searches reset on its next
        /// GetNode, so the array never needs clearing.
        /// </summary>
        protected int SearchNumber;

        /// <summary>
        /// Output buffer of getNeighbors, cleared at the start of each call, so its contents are
        /// valid only until the next call.
        /// </summary>
        private List<Node> getNeighborsList = new List<Node>();

        public JumpPointSearchPathfindBASE(int width, int height)
        {
            this.width = width;
            this.height = height;
            grid = new Node[width * height];
            heuristic = Heuristic.manhattan;
            trackJumpRecursion = false;
            openList = new SortedSet<Node>(new NodeComparer());
        }

        protected Node GetNode(Point p)
        {
            return GetNode(p.X, p.Y);
        }

        protected Node GetNode(int x, int y)
        {
            // The index is not bounds-checked; for example, (3,2) on width 10 gives 23.
            var id = y*width + x;
            var node = grid[id];
            if (node == null)
            {
                // A tile touched for the first time gets a node stamped with the current search.
                return grid[id] = new Node(x, y, SearchNumber);
            }

            if (node.SearchNumber != SearchNumber)
            {
                // A node left over from an earlier search has its costs, parent, state and tested
                // flag cleared in place.
                node.Reset(SearchNumber);
            }
            return node;
        }

        /// <summary>
        /// Returns the first jump point reached by stepping from (px,py) through (x,y), or null.
        /// The step must be a unit direction: a call with (5,3) from (4,2) scans along (1,1).
        /// </summary>
        protected Node Jump(int x, int y, int px, int py)
        {
            var dx = x - px; var dy = y - py; // d: direction
            var wasWalkableAt = isWalkableAt(x, y);
            if (!wasWalkableAt)
            {
                return null;
            }

            var node = GetNode(x, y);
            if (trackJumpRecursion)
            {
                node.tested = true;
            }
            if (node == endNode)
            {
                // The end node always counts as a jump point, so a scan never runs past the goal.
                return node;
            }
            // if diagonal
            if (dx != 0 && dy != 0)
            {
                // On a diagonal, this tile is a jump point if a straight scan along either axis
                // component finds one.
                if (Jump(x + dx, y, x, y) != null || Jump(x, y + dy, x, y) != null)
                {
                    return node;
                }
            }
            // horizontally/vertically
            else
            {
                if (dx != 0) // moving along x
                {
                    // Forced neighbour while moving along x: a side tile is open but the tile
                    // diagonally behind it is blocked. For example, moving right (dx=1) at (5,3),
                    // an open (5,2) with a blocked (4,2) makes (5,3) a jump point.
                    if (isWalkableAt(x, y - 1) && !isDiagNeighbourWalkableAt(x - dx, y - 1) ||
                        isWalkableAt(x, y + 1) && !isDiagNeighbourWalkableAt(x - dx, y + 1))
                    {
                        return node;
                    }
                }
                else if (dy != 0)
                {
                    // Same forced-neighbour test for moves along y, checking the tiles left and
                    // right and the ones behind them.
                    if (isWalkableAt(x - 1, y) && !isDiagNeighbourWalkableAt(x - 1, y - dy) ||
                        isWalkableAt(x + 1, y) && !isDiagNeighbourWalkableAt(x + 1, y - dy))
                    {
                        return node;
                    }
                }
            }
            // moving diagonally, must make sure both of the vertical/horizontal
            // neighbors are open to allow the path
            if (isDiagNeighbourWalkableAt(x + dx, y) && isDiagNeighbourWalkableAt(x, y + dy))
            {
                // On a straight run, one component is 0, so this checks (x+dx,y) and (x,y) and
                // continues straight. The same line therefore carries both diagonal and straight
                // scans onward.
                return Jump(x + dx, y + dy, x, y);
            }
            return null;
        }

        /// <summary>
        /// Fills the caller's list with tiles to scan toward. The parent may be several tiles away,
        /// because parents are jump points, so only the sign of each offset is used.
        /// </summary>
        protected void FindNeighbors(Node node, ref List<Point> neighbors)
        {
            var parent = node.parent;
            var x = node.X;
            var y = node.Y;

            // directed pruning: can ignore most neighbors, unless forced.
            neighbors.Clear();
            if (parent != null) {
                // Normalises the direction to −1, 0 or 1; for example, parent (2,7) to node (6,3)
                // gives dx=1 and dy=−1. The Math.Max with 1 keeps a zero offset from dividing by
                // zero.
                int px = parent.X,
                    py = parent.Y,
                    // get the normalized direction of travel
                    dx = (x - px) / Math.Max(Math.Abs(x - px), 1),
                    dy = (y - py) / Math.Max(Math.Abs(y - py), 1);

                // search diagonally
                if (dx != 0 && dy != 0) {
                    if (isWalkableAt(x, y + dy)) { neighbors.Add(new Point(x, y + dy)); }
                    if (isWalkableAt(x + dx, y)) { neighbors.Add(new Point(x + dx , y)); }
                    // The diagonal continuation is added only when both orthogonal tiles pass the
                    // diagonal test, matching Jump's continuation rule.
                    if (isDiagNeighbourWalkableAt(x, y + dy) && isDiagNeighbourWalkableAt(x + dx , y)) {
                        neighbors.Add(new Point(x + dx , y + dy));
                    }
                }
                // search horizontally
                else if (dx != 0) {
                    // path forward
                    var xIsWalkableAt = isWalkableAt(x + dx , y);
                    // Both side tiles are read before the forward check because they are added
                    // whenever walkable, whether or not the forward tile is open.
                    var yUpIsWalkableAt = isWalkableAt(x, y + 1);
                    var yDownIsWalkableAt = isWalkableAt(x, y - 1);
                    if (xIsWalkableAt) {
                        neighbors.Add(new Point(x + dx , y));
                        //diagonal
                        if (isDiagNeighbourWalkableAt(x, (y + 1))) {
                            neighbors.Add(new Point(x + dx , y + 1));
                        }

                        if (isDiagNeighbourWalkableAt(x, (y - 1))) {
                            neighbors.Add(new Point(x + dx , y - 1));
                        }
                    }
                    // vision left
                    if (yUpIsWalkableAt) {
                        neighbors.Add(new Point(x, y + 1));
                    }
                    //vision right
                    if (yDownIsWalkableAt) {
                        neighbors.Add(new Point(x, y - 1));
                    }
                }
                // search vertically
                else if (dy != 0) {
                    // path forward
                    var yIsWalkableAt = isWalkableAt(x, y + dy);
                    var xRightIsWalkableAt = isWalkableAt(x + 1, y);
                    var xLeftIsWalkableAt = isWalkableAt(x - 1, y);
                    if (yIsWalkableAt) {
                        neighbors.Add(new Point(x, y + dy));
                        //diagonal
                        if (isDiagNeighbourWalkableAt((x + 1), y)) {
                            neighbors.Add(new Point(x + 1, y + dy));
                        }

                        if (isDiagNeighbourWalkableAt((x - 1), y)) {
                            neighbors.Add(new Point(x - 1, y + dy));
                        }
                    }
                    // vision right
                    if (xRightIsWalkableAt) {
                        neighbors.Add(new Point(x + 1, y));
                    }
                    //vision left
                    if (xLeftIsWalkableAt) {
                        neighbors.Add(new Point(x - 1, y));
                    }
                }
            }
            else {
                // The start node has no travel direction, so every walkable neighbour is taken;
                // diagonals are taken only when both flanking tiles are open.
                getNeighbors(node, DiagonalMovement.OnlyWhenNoObstacles);
                for (int i = 0, l = getNeighborsList.Count; i < l; i++) {
                    var n = getNeighborsList[i];
                    neighbors.Add(new Point(n.X, n.Y));
                }
            }

            // Draws each chosen neighbour as a yellow cube; the calls run on parallel threads in
            // no set order.
            Parallel.ForEach(neighbors, tile =>
            {
                CubeVisShow(new Point(tile.X, tile.Y), "Neighbour", Color.Yellow);
            });
        }
        
        /// <summary>
        /// s0–s3 record whether up (y−1), right, down and left are open. d0–d3 decide the diagonals
        /// between consecutive sides: up-left, up-right, down-right and down-left.
        /// </summary>
        private void getNeighbors(Node node, DiagonalMovement diagonalMovement) {
            getNeighborsList.Clear();
            var x = node.X;
            var y = node.Y;
            var s0 = false;
            var d0 = false;
            var s1 = false;
            var d1 = false;
            var s2 = false;
            var d2 = false;
            var s3 = false;
            var d3 = false;

            if (isWalkableAt(x, y - 1)) {
                getNeighborsList.Add(GetNode(x, y - 1));
                s0 = true;
            }
            if (isWalkableAt(x + 1, y)) {
                getNeighborsList.Add(GetNode(x + 1, y));
                s1 = true;
            }
            if (isWalkableAt(x, y + 1)) {
                getNeighborsList.Add(GetNode(x, y + 1));
                s2 = true;
            }
            if (isWalkableAt(x - 1, y)) {
                getNeighborsList.Add(GetNode(x - 1, y));
                s3 = true;
            }

            if (diagonalMovement == DiagonalMovement.Never) {
                return;
            }
            if (diagonalMovement == DiagonalMovement.OnlyWhenNoObstacles) {
                // A diagonal needs both flanking sides open.
                d0 = s3 && s0;
                d1 = s0 && s1;
                d2 = s1 && s2;
                d3 = s2 && s3;
            }
            else if (diagonalMovement == DiagonalMovement.IfAtMostOneObstacle)
            {
                // A diagonal needs at least one flanking side open.
                d0 = s3 || s0;
                d1 = s0 || s1;
                d2 = s1 || s2;
                d3 = s2 || s3;
            }
            else if (diagonalMovement == DiagonalMovement.Always)
            {
                d0 = true;
                d1 = true;
                d2 = true;
                d3 = true;
            }
            else
            {
                // Any enum value not handled above throws, so new DiagonalMovement members need a
                // branch here.
                throw new Exception("Incorrect value of diagonalMovement");
            }

            if (d0 && isWalkableAt(x - 1, y - 1)) {
                // Besides the walkability test, both flanking tiles must pass the diagonal test; a
                // null predicate skips this check.
                if (this.isDiagNeighbourWalkableAt == null || this.isDiagNeighbourWalkableAt(x - 1, y) && this.isDiagNeighbourWalkableAt(x, y - 1)) {
                    getNeighborsList.Add(GetNode(x - 1, y - 1));
                }
            }
            if (d1 && isWalkableAt(x + 1, y - 1)) {
                if (this.isDiagNeighbourWalkableAt == null || this.isDiagNeighbourWalkableAt(x + 1, y) && this.isDiagNeighbourWalkableAt(x, y - 1)) {
                    getNeighborsList.Add(GetNode(x + 1, y - 1));
                }
            }
            if (d2 && isWalkableAt(x + 1, y + 1)) {
                if (this.isDiagNeighbourWalkableAt == null || this.isDiagNeighbourWalkableAt(x + 1, y) && this.isDiagNeighbourWalkableAt(x, y + 1)) {
                    getNeighborsList.Add(GetNode(x + 1, y + 1));
                }
            }
            if (d3 && isWalkableAt(x - 1, y + 1)) {
                if (this.isDiagNeighbourWalkableAt == null || this.isDiagNeighbourWalkableAt(x - 1, y) && this.isDiagNeighbourWalkableAt(x, y + 1)) {
                    getNeighborsList.Add(GetNode(x - 1, y + 1));
                }
            }
        }
        protected void CubeVisShow(Point location, string desc, Color colour)
        {
            // Places the cube at the tile times TILE_SIZE on x and y with z at 0; for example,
            // tile (3,2) lands at (150,100,0).
            Shapes._3D.CubeVis.ShowCube(TILE_SIZE, Matrix.CreateTranslation(location.X * TILE_SIZE, location.Y * TILE_SIZE, 0), Sandbox.Visualisation.Global.H.Info(desc, colour, false, false));
        }
    }
}
