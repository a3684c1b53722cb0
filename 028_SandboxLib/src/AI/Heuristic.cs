/*
 * Each function turns a grid offset (dx, dy), passed in by callers as absolute values, into a
 * distance estimate. For example, octile at (3,1) gives 0.414·1 + 3 ≈ 3.41.
 */
namespace SandboxLib.AI {
    using System;

    public static class Heuristic {
        public static float manhattan(int dx, int dy) {
            return dx + dy;
        }

        public static float euclidean(int dx, int dy) {
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        public static float octile(int dx, int dy) {
            var F = (float)Math.Sqrt(2) - 1;
            return (dx < dy) ? F * dx + dy : F * dy + dx;
        }

        public static float chebyshev(int dx, int dy) {
            return Math.Max(dx, dy);
        }
    }
}
