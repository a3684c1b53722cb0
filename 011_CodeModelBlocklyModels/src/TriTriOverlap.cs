using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace CodeModel.Blockly.Models
{
    /// <summary>
    /// Where two triangles cross: the segment of the line their planes share that lies in both.
    /// </summary>
    public static class TriTriOverlap
    {
        private const float Epsilon = 1e-6f;

        /// <summary>
        /// True when the triangles (p1,q1,r1) and (p2,q2,r2) cross, with the ends of the crossing
        /// segment. Triangles in one plane set coplanar and give no segment.
        /// </summary>
        public static bool TriTriIntersect(Vector3 p1, Vector3 q1, Vector3 r1, Vector3 p2, Vector3 q2, Vector3 r2, out bool coplanar, out Vector3 segmentStart, out Vector3 segmentEnd)
        {
            coplanar = false;
            segmentStart = segmentEnd = Vector3.Zero;
            var normal1 = Vector3.Cross(q1 - p1, r1 - p1);
            var normal2 = Vector3.Cross(q2 - p2, r2 - p2);

            var crossing1 = PlaneCrossing(new[] { p1, q1, r1 }, normal2, p2, out var allOnPlane1);
            if (allOnPlane1)
            {
                coplanar = true;
                return false;
            }
            if (crossing1 == null)
            {
                return false;
            }
            var crossing2 = PlaneCrossing(new[] { p2, q2, r2 }, normal1, p1, out _);
            if (crossing2 == null)
            {
                return false;
            }

            // Both crossings lie on the line the planes share; the overlap of their spans is the
            // segment.
            var direction = Vector3.Cross(normal1, normal2);
            Span(crossing1, direction, out var start1, out var end1);
            Span(crossing2, direction, out var start2, out var end2);
            var start = Vector3.Dot(start1, direction) > Vector3.Dot(start2, direction) ? start1 : start2;
            var end = Vector3.Dot(end1, direction) < Vector3.Dot(end2, direction) ? end1 : end2;
            if (Vector3.Dot(end - start, direction) < -Epsilon)
            {
                return false;
            }

            segmentStart = start;
            segmentEnd = end;
            return true;
        }

        /// <summary>
        /// The points where the triangle's edges meet the plane, or null when it lies wholly on one
        /// side.
        /// </summary>
        private static List<Vector3> PlaneCrossing(Vector3[] triangle, Vector3 planeNormal, Vector3 planePoint, out bool allOnPlane)
        {
            var scale = planeNormal.Length();
            var distances = new float[3];
            for (var i = 0; i < 3; i++)
            {
                distances[i] = Vector3.Dot(triangle[i] - planePoint, planeNormal) / scale;
                if (System.Math.Abs(distances[i]) < Epsilon)
                {
                    distances[i] = 0;
                }
            }

            allOnPlane = distances[0] == 0 && distances[1] == 0 && distances[2] == 0;
            if (allOnPlane || (distances[0] > 0 && distances[1] > 0 && distances[2] > 0) || (distances[0] < 0 && distances[1] < 0 && distances[2] < 0))
            {
                return null;
            }

            var points = new List<Vector3>();
            for (var i = 0; i < 3; i++)
            {
                var j = (i + 1) % 3;
                if (distances[i] == 0)
                {
                    points.Add(triangle[i]);
                }
                else if (distances[i] * distances[j] < 0)
                {
                    points.Add(triangle[i] + (triangle[j] - triangle[i]) * (distances[i] / (distances[i] - distances[j])));
                }
            }

            return points;
        }

        private static void Span(List<Vector3> points, Vector3 direction, out Vector3 first, out Vector3 last)
        {
            first = last = points[0];
            foreach (var point in points)
            {
                if (Vector3.Dot(point, direction) < Vector3.Dot(first, direction)) first = point;
                if (Vector3.Dot(point, direction) > Vector3.Dot(last, direction)) last = point;
            }
        }
    }
}
