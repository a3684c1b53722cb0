/*
 * Finds which triangle of a mesh a ray hits first. Both Pick overloads move the ray into the
 * mesh's local space with the inverse world matrix. They test each triangle of a triangle list
 * with RayIntersectsTriangle and keep the smallest hit distance. The array overload also maps the
 * winning triangle back into world space. PolygonPickResult carries the distance and vertices, and
 * NoIntersection stands for no hit.
 */
using SandboxLib.Input.Mouse;
using Microsoft.Xna.Framework;
using System;

namespace SandboxLib.Utilities
{
    public static class PolygonPicker
    {
       /// <summary>
       /// vertices is read as a flat triangle list, three entries per triangle, so its length must
       /// be a multiple of three or the last lookup goes out of range.
       /// </summary>
       public static PolygonPickResult Pick(MouseRay mouseRay, Matrix world, Vector3[] vertices)
        {
            if (vertices == null)
                return PolygonPickResult.NoIntersection;

            Ray ray = mouseRay.Ray;
            Matrix matrix = Matrix.Invert(world);

            ray.Position = Vector3.Transform(ray.Position, matrix);
            // TransformNormal drops translation and does not renormalise, so distances are
            // measured in lengths of this transformed direction, which differ from world units
            // when world scales.
            ray.Direction = Vector3.TransformNormal(ray.Direction, matrix);
            float? closestDistance;
            closestDistance = null;
            int closestIndex = -1;
            for (int index = 0; index < vertices.Length; index += 3)
            {
                float? rayIntersectsTriangle;
                RayIntersectsTriangle(ref ray, ref vertices[index], ref vertices[index + 1], ref vertices[index + 2], out rayIntersectsTriangle);
                if (rayIntersectsTriangle.HasValue)
                {
                    // Strict less-than keeps the earlier triangle when two hits are equally
                    // distant.
                    if (closestDistance.HasValue && !(rayIntersectsTriangle.Value < closestDistance.Value))
                        continue;

                    closestDistance = new float?(rayIntersectsTriangle.Value);
                    closestIndex = index;
                }
            }
            if (!closestDistance.HasValue)
                return PolygonPickResult.NoIntersection;
            Vector3 vertex1;
            // The winning vertices are transformed back with world, so the result is in world
            // space.
            Vector3.Transform(ref vertices[closestIndex], ref world, out vertex1);
            Vector3 vertex2;
            Vector3.Transform(ref vertices[closestIndex + 1], ref world, out vertex2);
            Vector3 vertex3;
            Vector3.Transform(ref vertices[closestIndex + 2], ref world, out vertex3);
            return new PolygonPickResult(closestDistance, vertex1, vertex2, vertex3);
        }

        /// <summary>
        /// Same search over an index buffer: only the first indiciesCount entries are used, and
        /// each group of three indices becomes a triangle through getVert.
        /// </summary>
        public static PolygonPickResult Pick(Ray ray, Matrix world, ushort[] indicies, int indiciesCount, Func<ushort, Vector3> getVert)
        {
            if (indicies == null)
                return PolygonPickResult.NoIntersection;

            Matrix matrix = Matrix.Invert(world);

            ray.Position = Vector3.Transform(ray.Position, matrix);
            ray.Direction = Vector3.TransformNormal(ray.Direction, matrix);
            float? closestDistance;
            closestDistance = null;

            for (int index = 0; index < indiciesCount; index += 3)
            {
                Vector3 v0 = getVert(indicies[index]);
                Vector3 v1 = getVert(indicies[index+1]);
                Vector3 v2 = getVert(indicies[index+2]);

                float? rayIntersectsTriangle;
                RayIntersectsTriangle(ref ray, ref v0, ref v1, ref v2, out rayIntersectsTriangle);
                if (rayIntersectsTriangle.HasValue)
                {
                    if (closestDistance.HasValue && !(rayIntersectsTriangle.Value < closestDistance.Value))
                        continue;

                    closestDistance = new float?(rayIntersectsTriangle.Value);
                }
            }
            if (!closestDistance.HasValue)
                return PolygonPickResult.NoIntersection;
            Vector3 vertex1 = Vector3.Zero;
            Vector3 vertex2 = Vector3.Zero;
            Vector3 vertex3 = Vector3.Zero;

            return new PolygonPickResult(closestDistance, vertex1, vertex2, vertex3);
        }

        /// <summary>
        /// Möller–Trumbore test that returns the ray parameter t of the hit, or null. A determinant
        /// near zero means the ray runs parallel to the plane; both signs are accepted, so
        /// triangles are hit from either side. u and v are barycentric and must satisfy u, v ≥ 0
        /// and u + v ≤ 1, and a negative t lies behind the origin. Example: triangle (0,0,0),
        /// (1,0,0), (0,1,0) with a ray from (0.25,0.25,1) along (0,0,-1) gives determinant 1, u
        /// 0.25, v 0.25 and t 1.
        /// </summary>
        public static void RayIntersectsTriangle(ref Ray ray, ref Vector3 vertex1, ref Vector3 vertex2, ref Vector3 vertex3, out float? result)
        {
            Vector3 edge1;
            Vector3.Subtract(ref vertex2, ref vertex1, out edge1);
            Vector3 edge2;
            Vector3.Subtract(ref vertex3, ref vertex1, out edge2);
            Vector3 directionCrossEdge2;
            Vector3.Cross(ref ray.Direction, ref edge2, out directionCrossEdge2);
            float determinant;
            Vector3.Dot(ref edge1, ref directionCrossEdge2, out determinant);
            if (determinant > -float.Epsilon && determinant < float.Epsilon)
            {
                result = new float?();
            }
            else
            {
                float inverseDeterminant = 1f / determinant;
                Vector3 distanceVector;
                Vector3.Subtract(ref ray.Position, ref vertex1, out distanceVector);
                float triangleU;
                Vector3.Dot(ref distanceVector, ref directionCrossEdge2, out triangleU);
                triangleU *= inverseDeterminant;
                if (triangleU < 0f || triangleU > 1f)
                {
                    result = new float?();
                }
                else
                {
                    Vector3 distanceCrossEdge1;
                    Vector3.Cross(ref distanceVector, ref edge1, out distanceCrossEdge1);
                    float triangleV;
                    Vector3.Dot(ref ray.Direction, ref distanceCrossEdge1, out triangleV);
                    triangleV *= inverseDeterminant;
                    if (triangleV < 0f || triangleU + triangleV > 1f)
                    {
                        result = new float?();
                    }
                    else
                    {
                        float rayDistance;
                        Vector3.Dot(ref edge2, ref distanceCrossEdge1, out rayDistance);
                        rayDistance *= inverseDeterminant;
                        if (rayDistance < 0f)
                        {
                            result = new float?();
                        }
                        else
                        {
                            result = new float?(rayDistance);
                        }
                    }
                }
            }
        }
    }

    public struct PolygonPickResult
    {
        public readonly float? IntersectionDistance;
        public readonly Vector3 Vertex1;
        public readonly Vector3 Vertex2;
        public readonly Vector3 Vertex3;
        /// <summary>
        /// Never assigned, so it holds the default value, whose IntersectionDistance is null;
        /// callers test that field to detect a miss.
        /// </summary>
        public static PolygonPickResult NoIntersection;

        public PolygonPickResult(float? intersectionDistance, Vector3 vertex1, Vector3 vertex2, Vector3 vertex3)
        {
            this.IntersectionDistance = intersectionDistance;
            this.Vertex1 = vertex1;
            this.Vertex2 = vertex2;
            this.Vertex3 = vertex3;
        }
    }
}
