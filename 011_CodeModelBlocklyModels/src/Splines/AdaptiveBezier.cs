/*
 * Flattens a cubic Bezier curve into a polyline by recursive midpoint subdivision. init resets
 * m_points and the tolerances, then starts recursive_bezier on the four control points. Each call
 * either emits one or two points for a piece flat enough to stand for a straight run, or splits
 * the piece at t = 0.5 and recurses into the left half before the right, so points come out in
 * order along the curve. init never adds the endpoints itself.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;

namespace CodeModel.Blockly.Models.Splines {
    public class AdaptiveBezier
    {
        private const float curve_collinearity_epsilon = 1e-30f;
        private const float curve_angle_tolerance_epsilon = 0.01f;
        private float m_cusp_limit;
        private float m_distance_tolerance_square;

        private float DistanceTolerance;

        private const uint curve_recursion_limit = 32;
        private float m_approximation_scale = 1.0f;
        public List<Vector3> m_points = new List<Vector3>();
        private const int giveUpTotalCount = 100;
        public void init(Vector3 xy1, Vector3 xy2, Vector3 xy3, Vector3 xy4, float m_angle_tolerance)
        {
            m_points.Clear();
            // With the scale at 1 this is 0.5, squared on the next line to 0.25, and
            // DistanceTolerance becomes 6.
            m_distance_tolerance_square = (0.5f / m_approximation_scale);
            m_distance_tolerance_square *= m_distance_tolerance_square;
            DistanceTolerance = 6f / m_approximation_scale;


            // Passed by ref through the whole recursion, so the give-up limit counts splits across
            // all branches.
            int giveUpCount = 0;
            recursive_bezier(xy1, xy2, xy3, xy4, 0, m_angle_tolerance, ref giveUpCount);
        }
        /// <summary>
        /// Returns the angle in radians, 0 to π, between two vectors, from the arccos of their
        /// normalized dot product.
        /// </summary>
        float GetASin(Vector3 v1, Vector3 v2)
        {
            return (float)Math.Abs(Math.Acos(Vector3.Dot(v1, v2) / (v1.Length() * v2.Length())));
        }
        void recursive_bezier(Vector3 c1, Vector3 c2, Vector3 c3, Vector3 c4, uint level, float m_angle_tolerance, ref int giveUpCount)
        {
            // A piece deeper than 32 levels is dropped without emitting a point.
            if (level > curve_recursion_limit)
            {
                return;
            }
            // De Casteljau split at t = 0.5: _c6 is the curve point at the middle and is shared by
            // both halves.
            Vector3 _c1 = (c1 + c2 ) / 2;
            Vector3 _c2 = (c2 + c3 ) / 2;
            Vector3 _c3 = (c3 + c4 ) / 2;

            Vector3 _c4 = (_c1 + _c2 ) / 2;
            Vector3 _c5 = (_c2 + _c3 ) / 2;
            Vector3 _c6 = (_c4 + _c5 ) / 2;

            Vector3 dd = (c4 - c1);

            // d2 and d3 are the distances of c2 and c3 from the line through c4 along the chord,
            // as length times sine of the angle. If c4 equals c1, the angle is NaN, the
            // comparisons below fail, and both points count as on the line.
            float d2 = (float)Math.Abs((c2 - c4).Length() * Math.Sin(GetASin(c2 - c4, c4 - c1)));
            float d3 = (float)Math.Abs((c3 - c4).Length() * Math.Sin(GetASin(c3 - c4, c4 - c1)));
            
            // Bit 2 marks c2 off the chord line and bit 1 marks c3 off it, so only c2 off gives 2
            // and both off give 3.
            int flag = ((d2 > curve_collinearity_epsilon) ? 2 : 0) +
                ((d3 > curve_collinearity_epsilon) ? 1 : 0);
            switch (flag)
            {
                case 0:
                    // Both inner points lie on the chord, so flatness is judged by the summed
                    // squared second differences against 6. If the piece is flat, the midpoint _c6
                    // stands for it.
                    if ((c1 + c3 - c2 - c2).LengthSquared() + (c2 + c4 - c3 - c3).LengthSquared() <= DistanceTolerance)
                    {
                        m_points.Add(_c6);
                        return;
                    }

                    break;

                case 1:
                    // For a chord of length 10, dd.LengthSquared() is 100 and the bound is 0.25 ×
                    // 100 = 25, so a d3 of up to 5 passes.
                    if (d3 * d3 <= m_distance_tolerance_square * dd.LengthSquared())
                    {
                        // A tolerance below 0.01 skips the angle checks, and the flat piece is
                        // replaced by the midpoint of its middle leg.
                        if (m_angle_tolerance < curve_angle_tolerance_epsilon)
                        {
                            m_points.Add(_c2);
                            return;
                        }
                        float da1 = GetASin(c4 - c3, c3 - c2);
                        if (da1 >= Math.PI) da1 = (float)(2 * Math.PI - da1);
                        if (da1 < m_angle_tolerance)
                        {
                            m_points.Add(c2);
                            m_points.Add(c3);
                            return;
                        }
                        if (m_cusp_limit != 0.0)
                        {
                            if (da1 > m_cusp_limit)
                            {
                                m_points.Add(c3);
                                return;
                            }
                        }
                    }
                    break;

                case 2:
                    if (d2 * d2 <= m_distance_tolerance_square * dd.LengthSquared())
                    {
                        if (m_angle_tolerance < curve_angle_tolerance_epsilon)
                        {
                            m_points.Add(_c2);
                            return;
                        }
                        float da1 = GetASin(c3 - c2, c2 - c1);
                        if (da1 >= Math.PI) da1 = (float)(2 * Math.PI - da1);
                        if (da1 < m_angle_tolerance)
                        {
                            m_points.Add(c2);
                            m_points.Add(c3);
                            return;
                        }
                        if (m_cusp_limit != 0.0)
                        {
                            if (da1 > m_cusp_limit)
                            {
                                m_points.Add(c2);
                                return;
                            }
                        }
                    }
                    break;

                case 3:
                    if ((d2 + d3) * (d2 + d3) <= m_distance_tolerance_square * dd.LengthSquared())
                    {
                        if (m_angle_tolerance < curve_angle_tolerance_epsilon)
                        {
                            m_points.Add(_c2);
                            return;
                        }
                        float da1 = GetASin(c3 - c2, c2 - c1);
                        float da2 = GetASin(c3 - c2, c4 - c3);
                        if (da1 >= Math.PI) da1 = (float)(2 * Math.PI - da1);
                        if (da2 >= Math.PI) da2 = (float)(2 * Math.PI - da2);
                        // The bends at c2 and c3 are summed; if the total is under the tolerance,
                        // one midpoint is enough.
                        if (da1 + da2 < m_angle_tolerance)
                        {
                            m_points.Add(_c2);
                            return;
                        }
                        if (m_cusp_limit != 0.0)
                        {
                            if (da1 > m_cusp_limit)
                            {
                                m_points.Add(c2);
                                return;
                            }

                            if (da2 > m_cusp_limit)
                            {
                                m_points.Add(c3);
                                return;
                            }
                        }
                    }
                    break;
            }
            giveUpCount++;

            // After more than 100 splits with no point emitted yet, the recursion unwinds. The
            // same check is repeated between the halves.
            if (giveUpCount > giveUpTotalCount && m_points.Count == 0)
            {
                return;
            }
            recursive_bezier(c1, _c1, _c4, _c6, level + 1, m_angle_tolerance, ref giveUpCount);
            if (giveUpCount > giveUpTotalCount && m_points.Count == 0)
            {
                return;
            }
            recursive_bezier(_c6, _c5, _c3, c4, level + 1, m_angle_tolerance, ref giveUpCount);

        }
    }

}
