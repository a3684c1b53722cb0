using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace SandboxLib.Utils
{
    public static class MathUtils
    {
        /// <summary>
        /// None means the point fell outside the segment, Point1 or Point2 that it snapped to an
        /// endpoint, and New that it lies inside the segment.
        /// </summary>
        public enum ClosestPointType
        {
            None,
            Point1,
            Point2,
            New,

            // The names the model library (011) uses: snapped to an end, or inside the segment.
            BeforeLine = Point1,
            AfterLine = Point2,
            OnSegment = New,
            End1 = Point1,
            End2 = Point2,
            Within = New
        }

        /// <summary>
        /// minDist here limits the distance to the segment. The inner call keeps its default 0.0001
        /// as the percent tolerance for endpoint snapping.
        /// </summary>
        public static bool PointIsOnLineSegment(Vector3 linePoint1, Vector3 linePoint2, Vector3 point, out ClosestPointType type, out float percent, float minDist = 0.0001f)
        {
            var closestPoint = ClosestPointOnLineSegmentFromPoint(linePoint1, linePoint2, point, out type, out percent);

            if (type == ClosestPointType.None) return false;

            return Vector3.Distance(closestPoint, point) <= minDist;
        }

        /// <summary>
        /// if point is bigger than input, then it is not considered on line segment
        /// </summary>
        public static bool PointIsOnLineSegment(Vector3 linePoint1, Vector3 linePoint2, Vector3 point)
        {
            // The tolerance is fixed at 0.001 world units.
            return ClosestDistanceToLineSegment(linePoint1, linePoint2, point) <= .001f;
        }

        /// <summary>
        /// Gets the distance this point is from the line segment.
        /// </summary>
        public static float ClosestDistanceToLineSegment(Vector3 linePoint1, Vector3 linePoint2, Vector3 point)
        {
            var closestPoint = ClosestPointOnLineSegmentFromPoint(linePoint1, linePoint2, point, out var type, out var percent);
            // Off the segment the placeholder is no point of it: the nearer end is.
            if (type == ClosestPointType.None) closestPoint = percent < 0 ? linePoint1 : linePoint2;
            return Vector3.Distance(closestPoint, point);
        }

        /// <summary>
        /// If this point was positioned at the closest possible location on the line, this would be its new position.
        /// </summary>
        public static Vector3 ClosestPointOnLineSegmentFromPoint(Vector3 linePoint1, Vector3 linePoint2, Vector3 point)
        {
            ClosestPointType dummyEnum; float dummyFloat;
            return ClosestPointOnLineSegmentFromPoint(linePoint1, linePoint2, point, out dummyEnum, out dummyFloat);
        }

        /// <summary>
        /// percent is the projection parameter: 0 at linePoint1 and 1 at linePoint2. E.g. segment
        /// (0,0,0)-(10,0,0) and point (4,3,0) give percent 0.4 and output (4,0,0).
        /// </summary>
        public static Vector3 ClosestPointOnLineSegmentFromPoint(Vector3 linePoint1, Vector3 linePoint2, Vector3 point, out ClosestPointType type, out float percent, float minDist = 0.0001f)
        {
            float dx = linePoint2.X - linePoint1.X;
            float dy = linePoint2.Y - linePoint1.Y;
            float dz = linePoint2.Z - linePoint1.Z;

            // For a zero-length segment the divisor is 0. percent then becomes infinite, giving
            // None, or NaN if point equals linePoint1; NaN fails every test below and ends in the
            // New branch.
            percent = ((point.X - linePoint1.X) * dx + (point.Y - linePoint1.Y) * dy + (point.Z - linePoint1.Z) * dz) / (dx * dx + dy * dy + dz * dz);

            Vector3 output;

            // Endpoint snapping is tested before the range check, so percents just outside 0..1
            // still count as on the segment. The tolerance is a fraction of the segment length.
            if (Math.Abs(percent - 0) <= minDist)
            {
                output = linePoint1;
                type = ClosestPointType.Point1;
            }
            else if (Math.Abs(percent - 1) <= minDist)
            {
                output = linePoint2;
                type = ClosestPointType.Point2;
            }
            else if (percent < 0 || percent > 1)
            {
                // Placeholder only; callers must check type before they use the point.
                output = Vector3.Zero;
                type = ClosestPointType.None;
            }
            else
            {
                output = new Vector3(
                    linePoint1.X + percent * dx,
                    linePoint1.Y + percent * dy,
                    linePoint1.Z + percent * dz
                );

                type = ClosestPointType.New;
            }

            return output;
        }

        /// <summary>
        /// If this point was positioned at the closest possible location on the line, this would be its new position.
        /// </summary>
        public static Vector3 ClosestPointOnLineFromPoint(Vector3 linePoint1, Vector3 linePoint2, Vector3 point)
        {
            // Unlike the segment version, u is not clamped, so the result can lie past either end.
            // E.g. line (0,0,0)-(10,0,0) and point (15,2,0) give u 1.5 and (15,0,0).
            float dx = linePoint2.X - linePoint1.X;
            float dy = linePoint2.Y - linePoint1.Y;
            float dz = linePoint2.Z - linePoint1.Z;

            //Just use some unknown percentage along the line segment
            float u = ((point.X - linePoint1.X) * dx + (point.Y - linePoint1.Y) * dy + (point.Z - linePoint1.Z) * dz) / (dx * dx + dy * dy + dz * dz);

            return new Vector3(
                linePoint1.X + u * dx,
                linePoint1.Y + u * dy,
                linePoint1.Z + u * dz);
        }

        /// <returns>
        /// Smallest distance squared.
        /// </returns>
        public static float SmallestDistBetweenRayAndLine(Vector3 rayOrigin, Vector3 rayVec, Vector3 lineStart, Vector3 lineEnd)
        {
            // The ray parameter is clamped to 0 or more and the line parameter to 0..1, so
            // lineStart-lineEnd acts as a segment. The result is a squared distance.
            Vector3 u = rayVec;
            Vector3 v = lineEnd - lineStart;
            Vector3 w = rayOrigin - lineStart;

            float a = Vector3.Dot(u, u);         // always >= 0
            float b = Vector3.Dot(u, v);
            float c = Vector3.Dot(v, v);         // always >= 0
            float d = Vector3.Dot(u, w);
            float e = Vector3.Dot(v, w);
            float denom = a * c - b * b;   // always >= 0
            float sc;
            float tc;
            float tsc;
            double tscCompare = denom;
            double ttcCompare = denom;

            // Near-parallel case: fix the ray at its origin and project it onto the segment. The
            // denominators become 1 for the ray and c for the segment.
            if (denom < float.Epsilon)            // the lines are almost parallel
            {
                sc = 0.0f;
                tscCompare = 1.0f;
                tsc = e;
                ttcCompare = c;
            }
            else
            {
                sc = (b * e - c * d);     // sc = sN / sD, sD = denom
                tsc = (a * e - b * d);     // tc = tN / tC, tC = denom

                if (sc < 0.0)                   // sc < 0 => the s=0 edge is visible
                {
                    sc = 0.0f;
                    tsc = e;
                    ttcCompare = c;
                }
            }

            // Clamping the segment parameter to 0 measures from lineStart. sc is then recomputed
            // as lineStart projected onto the ray, clamped at 0.
            if (tsc < 0.0)                     // tsc < 0 => the t=0 edge is visible
            {
                tsc = 0.0f;
                // recompute sc for this edge
                if (-d < 0.0)
                {
                    sc = 0.0f;
                }
                else
                {
                    sc = -d;
                    tscCompare = a;
                }
            }
            else if (tsc > ttcCompare)        // tsc > t => the t=1 edge is visible
            {
                // tsc is set to its own denominator, so tc comes out as 1 and measures from
                // lineEnd; sc is recomputed against that end.
                tsc = (float)ttcCompare;
                // recompute sc for this edge
                if ((-d + b) < 0.0)
                {
                    sc = 0;
                }
                else
                {
                    sc = (-d + b);
                    tscCompare = a;
                }
            }
            // finally do the division to get sc and tc
            sc = (Math.Abs(sc) < float.Epsilon ? 0.0f : sc / (float)tscCompare);
            // A numerator below float.Epsilon gives 0 directly instead of being divided.
            tc = (Math.Abs(tsc) < float.Epsilon ? 0.0f : tsc / (float)ttcCompare);

            // get the difference of the two closest points
            Vector3 dP = w + (sc * u) - (tc * v);  // =  S1(Sc) - S2(Tc)

            return dP.LengthSquared();   // return the closest distance squared
        }

        public static bool CalculateLineSegmentLineSegmentIntersection(Vector3 line1Point1, Vector3 line1Point2, Vector3 line2Point1, Vector3 line2Point2)
        {
            Vector3 dummy1, dummy2;
            return CalculateLineSegmentLineSegmentIntersection(line1Point1, line1Point2, line2Point1, line2Point2, out dummy1, out dummy2);
        }

        /// <summary>
        /// Intersects the infinite lines first, then requires each hit to lie within 0.001 of its
        /// own segment.
        /// </summary>
        public static bool CalculateLineSegmentLineSegmentIntersection(Vector3 line1Point1, Vector3 line1Point2, Vector3 line2Point1, Vector3 line2Point2, out Vector3 line1IntersectionPoint, out Vector3 line2IntersectionPoint)
        {
            bool intersects = CalculateLineLineIntersection(line1Point1, line1Point2, line2Point1, line2Point2, out line1IntersectionPoint, out line2IntersectionPoint);

            if (intersects)
            {
                //Would be better if they were already set to intersection points.
                bool point1LoB = PointIsOnLineSegment(line1Point1, line1Point2, line1IntersectionPoint);
                bool point2LoB = PointIsOnLineSegment(line2Point1, line2Point2, line2IntersectionPoint);

                return point1LoB && point2LoB;
            }

            return false;
        }

        /// <summary>
        /// Returns false for a zero-length input or for parallel lines. Otherwise it finds the
        /// closest point on each infinite line and returns Vector3Ext.Is for the pair.
        /// </summary>
        public static bool CalculateLineLineIntersection(Vector3 line1Point1, Vector3 line1Point2, Vector3 line2Point1, Vector3 line2Point2, out Vector3 line1IntersectionPoint, out Vector3 line2IntersectionPoint)
        {
            // Both outputs stay zero whenever false is returned early.
            line1IntersectionPoint = Vector3.Zero;
            line2IntersectionPoint = Vector3.Zero;

            Vector3 u = line1Point1;
            Vector3 v1 = line1Point2;
            Vector3 v = line2Point1;
            Vector3 v2 = line2Point2;

            Vector3 w = u - v;
            Vector3 w2 = v2 - v;
            if (w2.LengthSquared() < float.Epsilon)  // zero-length segment?
            {
                return false;                         // no intersect
            }

            Vector3 diff = v1 - u;
            if (diff.LengthSquared() < float.Epsilon)    // zero-length segment?
            {
                return false;                         // no intersect
            }

            //Dot:
            double wDotW2 = ((double)w.X * w2.X) + ((double)w.Y * w2.Y) + ((double)w.Z * w2.Z);
            double w2Dotdiff = ((double)w2.X * diff.X) + ((double)w2.Y * diff.Y) + ((double)w2.Z * diff.Z);
            double wDotdiff = ((double)w.X * diff.X) + ((double)w.Y * diff.Y) + ((double)w.Z * diff.Z);
            double w2Dotw2 = ((double)w2.X * w2.X) + ((double)w2.Y * w2.Y) + ((double)w2.Z * w2.Z);
            // Computed in double to limit cancellation: this is |diff|²|w2|² − (w2·diff)², which
            // is zero for parallel lines.
            double diffdiffw2Dotw2 = (((double)diff.X * diff.X) + ((double)diff.Y * diff.Y) + ((double)diff.Z * diff.Z)) * w2Dotw2 - (w2Dotdiff * w2Dotdiff);

            if (Math.Abs(diffdiffw2Dotw2) < float.Epsilon)
            {
                return false;
            }

            // s runs along line 1 (0 at line1Point1, 1 at line1Point2) and t along line 2; neither
            // is clamped.
            double s = (wDotW2 * w2Dotdiff - wDotdiff * w2Dotw2) / (diffdiffw2Dotw2);
            double t = (wDotW2 + w2Dotdiff * s) / w2Dotw2;

            line1IntersectionPoint.X = (float)(u.X + s * diff.X);
            line1IntersectionPoint.Y = (float)(u.Y + s * diff.Y);
            line1IntersectionPoint.Z = (float)(u.Z + s * diff.Z);

            line2IntersectionPoint.X = (float)(v.X + t * w2.X);
            line2IntersectionPoint.Y = (float)(v.Y + t * w2.Y);
            line2IntersectionPoint.Z = (float)(v.Z + t * w2.Z);

            return Vector3Ext.Is(line1IntersectionPoint, line2IntersectionPoint);
        }

        /// <param name="percent">at which point along the bezier to slice the curve, two new curves will be then returned.
        /// curve1 will take up 0-percent (so if p=.5, then curve1 will occupy 50%)</param>
        public static void SliceBezier(Vector3 p1, Vector3 p2, Vector3 p3, Vector3 p4, float percent, out Vector3[] newCurve1, out Vector3[] newCurve2)
        {
            // De Casteljau split of a cubic, using three rounds of interpolation at percent. E.g.
            // x-coordinates 0, 3, 6, 9 at 0.5 give {0, 1.5, 3, 4.5} and {4.5, 6, 7.5, 9}.
            Vector3 newP1 = p1 + (p2 - p1) * percent;
            Vector3 newP2 = p2 + (p3 - p2) * percent;
            Vector3 newP3 = p3 + (p4 - p3) * percent;

            Vector3 newP4 = newP1 + (newP2 - newP1) * percent;
            Vector3 newP5 = newP2 + (newP3 - newP2) * percent;

            Vector3 newP6 = newP4 + (newP5 - newP4) * percent;

            // Both halves share newP6, which is the point on the original curve at percent.
            newCurve1 = new Vector3[] { p1, newP1, newP4, newP6 };
            newCurve2 = new Vector3[] { newP6, newP5, newP3, p4 };
        }

        /// <summary>
        /// Calculates the intersection, if there is one, between the line segment and forward facing plane.
        /// Use this method when you want only intersections with the plane facing in the natural direction.  I.e.,
        /// If you're using a reverse plane you'll miss it because the ray will end up past the plane before
        /// its end.
        /// </summary>
        public static bool LineSegmentIntersectsPlane(Plane plane, Vector3 linePoint1, Vector3 linePoint2)
        {
            Vector3 unused; ClosestPointType unusedType;
            return LineSegmentIntersectsPlane(plane, linePoint1, linePoint2, out unused, out unusedType);
        }

        /// <summary>
        /// Calculates the intersection, if there is one, between the line segment and forward facing plane.
        /// Use this method when you want only intersections with the plane facing in the natural direction.  I.e.,
        /// If you're using a reverse plane you'll miss it because the ray will end up past the plane before
        /// its end.
        /// </summary>
        public static bool LineSegmentIntersectsPlane(Plane plane, Vector3 linePoint1, Vector3 linePoint2, out Vector3 intersectionPoint, out ClosestPointType type, float minDist = 10)
        {
            // The ray starts at linePoint1 and points toward linePoint2. A null result means there
            // is no hit along the ray.
            Ray ray = new Ray(linePoint1, Vector3Ext.DirFromTo(linePoint1, linePoint2));

            float? intersectionAtDist = ray.Intersects(plane);

            if( !intersectionAtDist.HasValue || float.IsNaN(intersectionAtDist.Value) )
            {
                type = ClosestPointType.None;
                intersectionPoint = Vector3.Zero;
                return false;
            }

            // Lengths are compared as squares.
            float raysq = Vector3.DistanceSquared(linePoint1, linePoint2);
            float intersectionAtDistsq = intersectionAtDist.Value * intersectionAtDist.Value;

            //Check if intersection is further away than the length of the line, if it is
            //return false (meaning it didn't technically intersection the line).
            if (intersectionAtDistsq > raysq)
            {
                type = ClosestPointType.None;
                intersectionPoint = Vector3.Zero;
                return false;
            }

            float minDistSq = minDist * minDist;

            // E.g. a segment of length 100 hit at distance 6 with minDist 10 gives A = 36 − 100 =
            // −64 and B = (100 − 6)² − 100 = 8736, so the type is Point1.
            float distToLinePointB = (float)Math.Sqrt(raysq) - intersectionAtDist.Value;
            float distSqToLinePointA = intersectionAtDistsq - minDistSq;
            float distSqToLinePointB = distToLinePointB * distToLinePointB - minDistSq;

            //Will be return type Point1 if A is the closest, Point2 if B is closest and New
            //if neither are closer.
            if (distSqToLinePointA <= 0 && distSqToLinePointA < distSqToLinePointB)
            {
                type = ClosestPointType.Point1;
                intersectionPoint = linePoint1;
            }
            else if (distSqToLinePointB <= 0 && distSqToLinePointB < distSqToLinePointA)
            {
                type = ClosestPointType.Point2;
                intersectionPoint = linePoint2;
            }
            else
            {
                type = ClosestPointType.New;
                intersectionPoint = linePoint1 + ray.Direction * intersectionAtDist.Value;
            }
            
            return true;
        }
    }
}
