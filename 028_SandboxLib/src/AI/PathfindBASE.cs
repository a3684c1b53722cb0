/*
 * Helpers that turn a solved parent chain into tile lists. backtrace walks parent links and
 * reverses them, and biBacktrace joins two such chains. expandPath fills the gaps between
 * consecutive waypoints with line rasterisation, and compressPath keeps only the points where the
 * direction changes. pathLength sums straight-line segment lengths.
 */
namespace SandboxLib.AI {
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Microsoft.Xna.Framework;

    public abstract class PathfindBase {
        /// <summary>
        /// The parent chain must end in null; the returned list runs from the root node to the
        /// given node.
        /// </summary>
        public List<Point> backtrace(Node node) {
            var path = new List<Point>();
            while (node != null) {
                path.Add(new Point(node.X, node.Y));
                node = node.parent;
            }
            path.Reverse();
            return path;
        }

        /// <summary>
        /// Gives root A to nodeA, then nodeB back to root B; both meeting nodes appear in the
        /// result.
        /// </summary>
        public List<Point> biBacktrace(Node nodeA, Node nodeB) {
            var pathA = backtrace(nodeA);
            var pathB = backtrace(nodeB);
            pathB.Reverse();
            return pathA.Concat(pathB).ToList();
        }

        /// <summary>
        /// Euclidean sum over consecutive nodes; for example, (0,0),(3,4) gives 5. A list with
        /// fewer than two nodes gives 0.
        /// </summary>
        public float pathLength(List<Node> path) {
            float sum = 0,
                abx,
                aby;
            for (int i = 1, l = path.Count; i < l; ++i) {
                var currentNode = path[i];
                var previousNode = path[i - 1];
                abx = previousNode.X - currentNode.X;
                aby = previousNode.Y - currentNode.Y;
                sum += (float)Math.Sqrt((int)(abx * abx + aby * aby));
            }
            return sum;
        }

        /// <summary>
        /// Bresenham-style rasterisation that includes both endpoints; err balances the x and y
        /// steps. For example, (0,0)→(2,1) has abs=2, ord=1 and err=1, and it yields
        /// (0,0),(1,0),(2,1).
        /// </summary>
        public List<Point> interpolate(int x0, int y0, int x1, int y1) {
            int abs = Math.Abs(x1 - x0);
            int ord = Math.Abs(y1 - y0);
            int sx = (x0 < x1) ? 1 : -1;
            int sy = (y0 < y1) ? 1 : -1;
            int err = abs - ord;

            var line = new List<Point>();

            while (true) {
                line.Add(new Point(x0, y0));

                if (x0 == x1 && y0 == y1) break;

                var e2 = 2 * err;
                if (e2 > -ord) {
                    err -= ord;
                    x0 += sx;
                }
                if (e2 < abs) {
                    err += abs;
                    y0 += sy;
                }
            }

            return line;
        }

        public List<Point> expandPath(List<Point> path) {
            int expanded = path.Count;
            if (expanded < 2) {
                return path;
            }
            var expandedPath = new List<Point>();
            for (int i = 0, l = expanded - 1; i < l; ++i) {
                var coord0 = path[i];
                var coord1 = path[i + 1];

                var interpolated = interpolate(coord0.X, coord0.Y, coord1.X, coord1.Y);
                // Each segment's last point is skipped because the next segment starts on it; the
                // final waypoint is appended once after the loop.
                for (int j = 0, len = interpolated.Count; j < len - 1; ++j) {
                    expandedPath.Add(interpolated[j]);
                }
            }
            expandedPath.Add(path[expanded - 1]);
            return expandedPath;
        }

        /// <summary>
        /// Returns lists with fewer than three points unchanged, as the same instance.
        /// </summary>
        public List<Point> compressPath(List<Point> path) {
            if (path.Count < 3) {
                return path;
            }

            var compressed = new List<Point>();
            var sx = path[0].X;
            var sy = path[0].Y;
            var px = path[1].X;
            var py = path[1].Y;
            float dx = px - sx;
            float dy = py - sy;
            var ld = (float)Math.Sqrt(dx * dx + dy * dy);

            dx /= ld;
            dy /= ld;

            compressed.Add(new Point(sx, sy));

            for (int i = 2, len = path.Count; i < len; i++) {
                int lastPointX = px;
                int lastPointY = py;
                float lastDirX = dx;
                float lastDirY = dy;
                int curPointX = path[i].X;
                int curPointY = path[i].Y;
                px = curPointX;
                py = curPointY;

                dx = curPointX - lastPointX;
                dy = curPointY - lastPointY;
                ld = (float)Math.Sqrt(dx * dx + dy * dy);
                dx /= ld;
                dy /= ld;

                // Compares the unit direction of this step with the previous step; when they
                // differ, the corner point between them is kept.
                if (dx != lastDirX || dy != lastDirY) {
                    compressed.Add(new Point(lastPointX, lastPointY));
                }
            }

            var lastPoint = path[path.Count - 1];
            compressed.Add(new Point(lastPoint.X, lastPoint.Y));
            return compressed;
        }
    }
}
