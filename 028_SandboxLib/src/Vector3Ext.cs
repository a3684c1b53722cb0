/*
 * Static 3D vector helpers for geometry: triangle normals and winding, signed and unsigned angles,
 * tolerance-based equality and nearest match, normalising with zero handling, dominant-axis
 * selection, and projecting points to 2D plane coordinates. They also cover barycentric
 * interpolation of texture coordinates and normals, point-in-triangle tests and componentwise
 * conversions. GetNormal, GetUnNormalisedNormal, Cross and IsClockwise all use the same (v1 - v2)
 * × (v1 - v3) product, so they agree on winding. The mutable static Epsilon is the shared
 * tolerance for both Vector3 Is overloads, so changing it affects both.
 */
using System;
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using System.Linq;
using Sandbox.Visualisation;

namespace SandboxLib
{
    public static class Vector3Ext
    {
        /// <summary>
        /// Is compares squared distance with Epsilon², while the params overload compares plain
        /// distance with Epsilon, which is the same threshold.
        /// </summary>
        public static float Epsilon = 0.0001f;

        public static Vector3 GetNormal(Vector3 v1, Vector3 v2, Vector3 v3)
        {
            var dir1 = v1 - v2;
            var dir2 = v1 - v3;
            return Vector3.Normalize(Vector3.Cross(dir1,dir2));
        }

        /// <summary>
        /// The length equals twice the triangle's area, because the product is not normalised.
        /// </summary>
        public static Vector3 GetUnNormalisedNormal(Vector3 v1, Vector3 v2, Vector3 v3)
        {
            var dir1 = v1 - v2;
            var dir2 = v1 - v3;
            return Vector3.Cross(dir1 ,dir2);
        }
        public static bool TryNormalize(this Vector3 vec, out Vector3 result)
        {
            float num = vec.LengthSquared();
            // A zero vector cannot be scaled, so it is returned unchanged with false instead of
            // dividing by zero.
            if (num <= 0f)
            {
                result = vec;
                return false;
            }
            float num2 = 1f / (float)Math.Sqrt((double)num);
            result.X = vec.X * num2;
            result.Y = vec.Y * num2;
            result.Z = vec.Z * num2;
            return true;
        }

        /// <summary>
        /// Normal is
        /// v1-v2 X v1-v3
        /// </summary>
        /// <param name="v1">vertex 1</param>
        /// <param name="v2">vertex 2</param>
        /// <param name="v3">vertex 3</param>
        /// <returns></returns>
        public static Vector3 Cross(Vector3 v1,Vector3 v2,Vector3 v3)
        {
            var dir1 = v1 - v2;
            var dir2 = v1 - v3;
            return Vector3.Cross(dir1, dir2);
        }

        /// <summary>
        /// Only the Z of the cross product is used, making this a test in the XY plane: start
        /// (0,0), end (1,0) and point (0,1) give (1,0,0) × (0,1,0) = (0,0,1), so 1; the other side
        /// gives -1 and a point on the line gives 0.
        /// </summary>
        public static int GetSideOfLinePointIsOn(Vector3 lineStartPos, Vector3 lineEndPos, Vector3 point)
        {
            return Math.Sign(Vector3.Cross((lineEndPos - lineStartPos), (point - lineStartPos)).Z);
        }

        /// <summary>
        /// Signed Angle in radians (-PI, PI)
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="n"></param>
        /// <returns></returns>
        public static float SignedAngleBetweenRadians(Vector3 a, Vector3 b, Vector3 n)
        {
            // Returning here also keeps NaN away from Math.Sign, which throws on NaN.
            if (IsNaN(a) || IsNaN(b) || IsNaN(n)) return 0;

            var angle = (float)Math.Acos(Vector3.DotClamp(a, b));
            // The sign depends on which side of the plane with normal n the product a × b falls; a
            // zero sign, such as for parallel vectors, is treated as positive.
            var sign = Math.Sign(Vector3.Dot(n, Vector3.Cross(a, b)));
            return angle * (sign == 0 ? 1 : sign);
        }

        public static Vector3 WithX(this Vector3 vector, float x)
        {
            return new Vector3(x, vector.Y, vector.Z);
        }

        public static Vector3 WithY(this Vector3 vector, float y)
        {
            return new Vector3(vector.X, y, vector.Z);
        }

        public static Vector3 WithZ(this Vector3 vector, float z)
        {
            return new Vector3(vector.X, vector.Y, z);
        }


        /// <summary>
        /// TransformNormal ignores the matrix translation, so only rotation and scale affect the
        /// direction before it is rescaled to unit length.
        /// </summary>
        public static Vector3 TransformNormalise(this Vector3 value, Matrix transform)
        {
            Vector3 v;
            Vector3.TransformNormal(ref value, ref transform, out v);
            Vector3.Normalize(ref v, out v);
            return v;
        }

        /// <summary>
        /// Uses the Z of (v1 - v2) × (v1 - v3): (0,0), (1,0), (0,1) give Z = 1, so
        /// counter-clockwise order in the XY plane returns false.
        /// </summary>
        public static bool IsClockwise(Vector3 v1,Vector3 v2,Vector3 v3)
        {
            var angle = Cross(v1, v2, v3);
            return angle.Z < 0;
        }

        public static Vector3 Abs(this Vector3 vec)
        {
            return new Vector3(Math.Abs(vec.X), Math.Abs(vec.Y), Math.Abs(vec.Z));
        }
        
        public static bool Is(this Vector3 vec1, Vector3 vec2)
        {
            return vec1.Equals(vec2) || Vector3.DistanceSquared(vec1, vec2) <= Epsilon * Epsilon;
        }

        /// <summary>
        /// Looser than Is: a squared distance up to 0.00001 allows a distance of about 0.00316.
        /// </summary>
        public static bool IsApprox(this Vector3 vec1, Vector3 vec2)
        {
            return vec1.Equals(vec2) || Vector3.DistanceSquared(vec1, vec2) <= 0.00001f;
        }

        /// <summary>
        /// Returns the index of the first exact match at once. Otherwise it returns the nearest
        /// vector's index if that distance is within Epsilon, else null, which includes an empty
        /// array. Ties keep the earlier index because the comparison is strict.
        /// </summary>
        public static int? Is(this Vector3 vec1, params Vector3[] others)
        {
            int? cand = null;
            var candMinlength
                = float.MaxValue;
            for (int i = 0; i < others.Length; i++)
            {
                if (vec1.Equals(others[i])) return i;
                var ll = Vector3.Distance(vec1, others[i]);
                if (ll < candMinlength)
                {
                    cand = i;
                    candMinlength = ll;
                }
            }

            if (cand == null) return null;
            if (candMinlength > Epsilon) return null;
            return cand;
        }

        public static bool IsNaN(this Vector3 vec)
        {
            return float.IsNaN(vec.X) || float.IsNaN(vec.Y) || float.IsNaN(vec.Z);
        }

        public static bool IsZeroOrNaN(this Vector3 vec)
        {
            return float.IsNaN(vec.X) || float.IsNaN(vec.Y) || float.IsNaN(vec.Z) || vec.LengthSquared() == 0;
        }

        public static Vector3 DirFromTo(this Vector3 A, Vector3 B)
        {
            Vector3 dir;
            Vector3.Subtract(ref B, ref A, out dir);
            Vector3.Normalize(ref dir, out dir);
            return dir;
        }

        /// <summary>
        /// Unlike the one-argument overload, equal points give the zero vector and distance 0
        /// rather than a normalised zero difference; distance is the Euclidean length of B - A.
        /// </summary>
        public static Vector3 DirFromTo(this Vector3 A, Vector3 B, out float distance)
        {
            Vector3 dir;
            Vector3.Subtract(ref B, ref A, out dir);
            distance = dir.LengthSquared();

            if (distance > 0)
            {
                distance = (float)Math.Sqrt(distance);
                var invSqrt = 1f / distance;
                dir.X *= invSqrt;
                dir.Y *= invSqrt;
                dir.Z *= invSqrt;
            }
            return dir;
        }

        /// <summary>
        /// atan2(|a × b|, a · b) gives the unsigned angle in [0, π] without needing unit vectors,
        /// because both terms scale by |a||b|.
        /// </summary>
        public static float GetAngleRadiansBetweenDirVectors(Vector3 a, Vector3 b)
        {
            var cross = Vector3.Cross(a, b).Length();
            var dot = Vector3.Dot(a, b);
            return (float)Math.Atan2(cross, dot);
        }

        public static Vector2 XY(this Vector3 vec)
        {
            return new Vector2(vec.X, vec.Y);
        }
        
        public static Vector2 XZ(this Vector3 vec)
        {
            return new Vector2(vec.X, vec.Z);
        }
        
        /// <summary>
        /// XNA matrices apply left to right: move rotationPoint to the origin, rotate by the given
        /// degrees about the unit direction from origin to rotationPoint, then move back.
        /// </summary>
        public static Vector3 RotateAroundPoint(Vector3 position, Vector3 rotationPoint, Vector3 origin, float degrees)
        {
            var matrix =
                    Matrix.CreateTranslation(-rotationPoint) *
                    Matrix.CreateFromAxisAngle(Vector3.Normalize(rotationPoint - origin), MathHelper.ToRadians(degrees)) *
                    Matrix.CreateTranslation(rotationPoint);

            Vector3 transformed;
            Vector3.Transform(ref position, ref matrix, out transformed);
            return transformed;
        }

        /// <summary>
        /// Crosses with Forward; when the normal is parallel to Forward the product is zero, so Up
        /// is used instead. The result is not normalised.
        /// </summary>
        public static Vector3 GetTangentVector(this Vector3 normal)
        {
            var vector = Vector3.Cross(normal, Vector3.Forward);
            return vector.LengthSquared() == 0 ? Vector3.Cross(normal, Vector3.Up) : vector;
        }

        /// <summary>
        /// Picks the axis of largest magnitude, signed like dir, plus a paired rotation axis. On
        /// ties X beats Y and Z, and Y beats Z. Example: (0.2, -0.9, 0.3) gives unit (0,-1,0) and
        /// rotationAxis (-1,0,0); a zero vector gives zero for both.
        /// </summary>
        public static Vector3 GetNearestUnitAxis(this Vector3 dir, out Vector3 rotationAxis)
        {
            var absVector = Abs(dir);

            float sign = Math.Sign(dir.X);
            rotationAxis = Vector3.Up * sign;
            var unit = Vector3.UnitX * sign;

            if (absVector.Y > absVector.X && absVector.Y >= absVector.Z)
            {
                sign = Math.Sign(dir.Y);
                unit = Vector3.UnitY * sign;
                rotationAxis = Vector3.UnitX * sign;
            }
            else if (absVector.Z > absVector.X)
            {
                sign = Math.Sign(dir.Z);
                unit = Vector3.UnitZ * sign;
                rotationAxis = Vector3.UnitY * sign;
            }
            return unit;
        }

        /// <summary>
        /// Coordinates are the dot products of the offset from origin with each axis; they are
        /// distances only when the axes are unit length.
        /// </summary>
        public static Vector2 ProjectTo2D(this Vector3 point,Vector3 origin, Vector3 xAxisDir,Vector3 yAxisDir)
        {
            var tr = point - origin;
            return new Vector2(Vector3.Dot(tr, xAxisDir), Vector3.Dot(tr, yAxisDir));
        }

        /// <summary>
        /// Builds the basis from the normal alone via GetPerpendicularVector, so all points
        /// projected with the same normal share one 2D frame; X is taken along vAxis and Y along
        /// uAxis.
        /// </summary>
        public static Vector2 ProjectTo2D(this Vector3 point, Vector3 origin, Vector3 planeNormal)
        {
            var tr = point - origin;
            var perp = planeNormal.GetPerpendicularVector();
            var uAxis = Vector3.Normalize(Vector3.Cross(planeNormal, perp));
            var vAxis = Vector3.Normalize(Vector3.Cross(planeNormal, uAxis));
            return new Vector2(Vector3.Dot(tr, vAxis), Vector3.Dot(tr, uAxis));
        }

        /// <summary>
        /// Returns a Vector degrees of which is 90ds from the given vector.
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public static Vector3 GetPerpendicularVector(this Vector3 point)
        {
            var x = point.X;
            var y = point.Y;
            var z = point.Z;

            // (-y, x, 0) dotted with (x, y, z) gives -xy + xy = 0. That vector is zero only when x
            // and y are both zero, so that case uses (-z, 0, x); e.g. (0,0,5) gives (-5,0,0).
            // Results are not normalised.
            if (x == 0 && y == 0)
            {
                if (z == 0)
                {
                    // Zero vector provided, so return Up in return.
                    return Vector3.Up;
                }

                return new Vector3(-z,0, x);
            }

            return new Vector3(-y,x,0);
        }

        public static void VisDir(this Vector3 dir, Vector3 origin, Color brush, MethodVisualisationPoint vis,
            float length = 20, Matrix? world = null, float? angleRadians = null)
        {
            if (angleRadians != null)
            {
                var angleDegrees = Math.Round(MathHelper.ToDegrees(angleRadians.Value)).ToString();
            }
        }

        public static float MaxComponent(this Vector3 vec)
        {
            return Math.Max(Math.Max(vec.X, vec.Y), vec.Z);
        }

        public static float MinComponent(this Vector3 vec)
        {
            return Math.Min(Math.Min(vec.X, vec.Y), vec.Z);
        }
        public static bool IsFinite(this Vector3 v)
        {
            return v.X.IsFinite() && v.Y.IsFinite() && v.Z.IsFinite();
        }
        public static string ToReadable(this Vector3 v)
        {
            return $"X:{Math.Round(v.X, 2)} Y:{Math.Round(v.Y, 2)} Z:{Math.Round(v.Z, 2)}";
        }


        /// <summary>
        /// Sums the points and divides by the count; an empty sequence gives 0/0, so every
        /// component is NaN.
        /// </summary>
        public static Vector3 Avg(this IEnumerable<Vector3> points)
        {
            var result = Vector3.Zero;
            int count = 0;
            foreach (var point in points)
            {
                result += point;
                count++;
            }
            result /= count;
            return result;
        }


        public static Vector3 Sum(this IEnumerable<Vector3> points)
        {
            var result = Vector3.Zero;
            foreach (var point in points)
            {
                result += point;
            }
            return result;
        }

        /// <summary>
        /// Barycentric weights from sub-triangle areas: each weight is the area of the triangle
        /// formed by f and the other two vertices, divided by the full area. f = p1 gives weights
        /// 1, 0, 0 and returns t1. Lengths keep the weights non-negative; they sum to 1 when f lies
        /// on the triangle.
        /// </summary>
        public static Vector2 InterpolateTexCoord(this Vector3 p1,Vector3 p2,Vector3 p3, Vector2 t1, Vector2 t2, Vector2 t3, Vector3 f)
        {
            Vector3 f1 = p1 - f, f2 = p2 - f, f3 = p3 - f;
            float area = Vector3.Cross(p1 - p2, p1 - p3).Length();
            float weight1 = Vector3.Cross(f2, f3).Length() / area;
            float weight2 = Vector3.Cross(f3, f1).Length() / area;
            float weight3 = Vector3.Cross(f1, f2).Length() / area;
            return (t1 * weight1 + t2 * weight2 + t3 * weight3);
        }

        /// <summary>
        /// Uses the same weights as InterpolateTexCoord. The blended normal is renormalised because
        /// a weighted sum of unit vectors is generally shorter than unit length.
        /// </summary>
        public static Vector3 InterpolateNormal(Vector3 p1, Vector3 p2, Vector3 p3, Vector3 n1, Vector3 n2, Vector3 n3, Vector3 f)
        {
            Vector3 f1 = p1 - f, f2 = p2 - f, f3 = p3 - f;
            float area = Vector3.Cross(p1 - p2, p1 - p3).Length();
            float weight1 = Vector3.Cross(f2, f3).Length() / area;
            float weight2 = Vector3.Cross(f3, f1).Length() / area;
            float weight3 = Vector3.Cross(f1, f2).Length() / area;
            Vector3 n = n1 * weight1 + n2 * weight2 + n3 * weight3;
            n.Normalize();
            return n;
        }

        /// <summary>
        /// Solves P - A = u(C - A) + v(B - A) with dot products. Edges through A count (u or v =
        /// 0), but u + v &lt; 1 excludes the B–C edge: P = B gives u = 0 and v = 1, so false.
        /// </summary>
        public static bool PointIsOnTriangle(this Vector3 P, Vector3 A, Vector3 B, Vector3 C)
        {
            var v0 = C - A;
            var v1 = B - A;
            var v2 = P - A;
            var dot00 = Vector3.Dot(v0, v0);
            var dot01 = Vector3.Dot(v0, v1);
            var dot02 = Vector3.Dot(v0, v2);
            var dot11 = Vector3.Dot(v1, v1);
            var dot12 = Vector3.Dot(v1, v2);
            float inverDeno = 1.0f / (dot00 * dot11 - dot01 * dot01);
            float u = (dot11 * dot02 - dot01 * dot12) * inverDeno;
            float v = (dot00 * dot12 - dot01 * dot02) * inverDeno;
            return (u >= 0f && v >= 0f && u + v < 1f);
        }

        /// <summary>
        /// Product of the components with zeros treated as 1, made positive: (2, 0, -3) gives
        /// |2·1·-3| = 6.
        /// </summary>
        public static float AreaMult(this Vector3 vec)
        {
            return Math.Abs((vec.X == 0 ? 1 : vec.X) * (vec.Y == 0 ? 1 : vec.Y) * (vec.Z == 0 ? 1 : vec.Z));
        }
        
        public static Vector3 ToDegrees(this Vector3 radianVector)
        {
            return new Vector3(MathHelper.ToDegrees(radianVector.X), MathHelper.ToDegrees(radianVector.Y), MathHelper.ToDegrees(radianVector.Z));
        }

        /// <summary>
        /// Keeps only the component of largest magnitude, with its sign; ties prefer X, then Y. (2,
        /// 0, -3) gives (0, 0, -3).
        /// </summary>
        public static Vector3 MaxVector(this Vector3 vec)
        {
            var absVector = Abs(vec);
            if (absVector.X >= absVector.Y)
            {
                if (absVector.X >= absVector.Z) return new Vector3(vec.X, 0, 0);
                return new Vector3(0, 0, vec.Z);
            }
            if (absVector.Y >= absVector.Z) return new Vector3(0, vec.Y, 0);
            return new Vector3(0, 0, vec.Z);
        }

        /// <summary>
        /// Makes the same axis choice as MaxVector, but always puts +1 on the chosen axis
        /// regardless of sign.
        /// </summary>
        public static Vector3 MaxVectorOne(this Vector3 vec)
        {
            var absVector = Abs(vec);
            if (absVector.X >= absVector.Y)
            {
                if (absVector.X >= absVector.Z) return new Vector3(1, 0, 0);
                return new Vector3(0, 0, 1);
            }
            if (absVector.Y >= absVector.Z) return new Vector3(0, 1, 0);
            return new Vector3(0, 0, 1);
        }

        /// <summary>
        /// p = 0 gives position1 and p = 1 gives position2; values outside [0, 1] extrapolate.
        /// </summary>
        public static Vector3 InterpolatePosition(this Vector3 position1, Vector3 position2, float p)
        {
            return position1 + (position2 - position1) * p;
        }

        /// <summary>
        /// Uses the last point of each third of the list by integer division; e.g. 7 points give
        /// indices 1, 3 and 5. At least three positions are needed.
        /// </summary>
        public static Vector3 GetPlaneNormal(IEnumerable<Vector3> positions)
        {
            var ll = positions.ToList();
            var quarter = ll.Count / 3;
            var normal = GetNormal(ll[quarter - 1], ll[quarter * 2 - 1], ll[quarter * 3 - 1]);
            return normal;
        }

        public static Vector3 Sign(this Vector3 value)
        {
            return new Vector3(Math.Sign(value.X), Math.Sign(value.Y), Math.Sign(value.Z));
        }

        /// <summary>
        /// Casts truncate toward zero: (1.9, -1.9, 2) becomes (1, -1, 2).
        /// </summary>
        public static SandboxLib.Utils.IntVector3 ToInt(this Vector3 value)
        {
            return new SandboxLib.Utils.IntVector3((int)value.X, (int)value.Y, (int)value.Z);
        }

        /// <summary>
        /// The result has no zero component, so dividing by it never divides by zero.
        /// </summary>
        public static Vector3 ReplaceZeroWithOne(this Vector3 value)
        {
            return new Vector3(
                value.X == 0 ? 1 : value.X,
                value.Y == 0 ? 1 : value.Y,
                value.Z == 0 ? 1 : value.Z
                );
        }

        /// <summary>
        /// Math.Round accepts 0 to 15 decimals and throws outside that range.
        /// </summary>
        public static Vector3 Round(this Vector3 value, int decimals)
        {
            return new Vector3(
                (float)Math.Round(value.X, decimals),
                (float)Math.Round(value.Y, decimals),
                (float)Math.Round(value.Z, decimals)
                );
        }
    }
}
