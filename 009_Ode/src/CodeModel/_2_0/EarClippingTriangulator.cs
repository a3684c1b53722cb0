using System.Collections.Generic;
using CodeModel.Blockly.Models;
using Microsoft.Xna.Framework;

namespace CodeModel._2_0
{
    /// <summary>
    /// Splits a face's polygon (its corners in order, convex or not) into triangles by clipping
    /// ears.
    /// </summary>
    public static class EarClippingTriangulator
    {
        /// <summary>
        /// Indices into the loops, three per triangle, each triangle wound like the polygon; null
        /// when the polygon cannot be split (fewer than three corners, or no area).
        /// </summary>
        public static IList<ushort> Triangulate(List<BLoop> loops)
        {
            var count = loops.Count;
            if (count < 3)
            {
                return null;
            }

            // Newell's normal of the polygon; the corners are laid flat on the plane across it.
            var normal = Vector3.Zero;
            for (var i = 0; i < count; i++)
            {
                var a = loops[i].Vertex.Position.Value;
                var b = loops[(i + 1) % count].Vertex.Position.Value;
                normal += new Vector3((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y));
            }

            if (normal.LengthSquared() < 1e-12f)
            {
                return null;
            }

            normal.Normalize();
            var axisU = Vector3.Normalize(Vector3.Cross(normal, System.Math.Abs(normal.X) < 0.9f ? Vector3.UnitX : Vector3.UnitY));
            var axisV = Vector3.Cross(normal, axisU);
            var points = new Vector2[count];
            for (var i = 0; i < count; i++)
            {
                var p = loops[i].Vertex.Position.Value;
                points[i] = new Vector2(Vector3.Dot(p, axisU), Vector3.Dot(p, axisV));
            }

            // Seen from the normal the polygon runs counter-clockwise, so an ear turns left.
            var remaining = new List<int>();
            for (var i = 0; i < count; i++)
            {
                remaining.Add(i);
            }

            var triangles = new List<ushort>((count - 2) * 3);
            while (remaining.Count > 3)
            {
                var clipped = false;
                for (var i = 0; i < remaining.Count && !clipped; i++)
                {
                    var prev = remaining[(i + remaining.Count - 1) % remaining.Count];
                    var current = remaining[i];
                    var next = remaining[(i + 1) % remaining.Count];
                    if (Cross(points[prev], points[current], points[next]) <= 0)
                    {
                        continue;
                    }

                    var containsOther = false;
                    foreach (var other in remaining)
                    {
                        if (other != prev && other != current && other != next && Inside(points[other], points[prev], points[current], points[next]))
                        {
                            containsOther = true;
                            break;
                        }
                    }

                    if (!containsOther)
                    {
                        triangles.Add((ushort)prev);
                        triangles.Add((ushort)current);
                        triangles.Add((ushort)next);
                        remaining.RemoveAt(i);
                        clipped = true;
                    }
                }

                if (!clipped)
                {
                    return null;
                }
            }

            triangles.Add((ushort)remaining[0]);
            triangles.Add((ushort)remaining[1]);
            triangles.Add((ushort)remaining[2]);
            return triangles;
        }

        static float Cross(Vector2 a, Vector2 b, Vector2 c)
        {
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        static bool Inside(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            return Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0;
        }
    }
}
