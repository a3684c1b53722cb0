/*
 * Extension helpers for XNA vectors: componentwise absolute value and maximum, zero and NaN tests,
 * tolerance-based equality, normalised direction, atan2 angles measured from an optional reference
 * direction, and lifting a 2D point into 3D through a matrix. Each method works only on its
 * arguments and keeps no state.
 */
using System;
using Microsoft.Xna.Framework;
using SandboxLib.Utils;

namespace SandboxLib
{
    public static class Vector2Ext
    {
        public static Vector2 Abs(this Vector2 vec)
        {
            return new Vector2(Math.Abs(vec.X), Math.Abs(vec.Y));
        }

        /// <summary>
        /// True when either component is non-zero; a NaN component also counts, since NaN != 0
        /// holds.
        /// </summary>
        public static bool HasMoved(this Vector2 vec)
        {
            return vec.X != 0 || vec.Y != 0;
        }

        public static bool Is(this Vector2 vec1, Vector2 vec2)
        {
            // Exact Equals comes first, so identical vectors with infinite components still match
            // where their distance would be NaN; otherwise the vectors match within a distance of
            // 0.0001, compared squared.
            return vec1.Equals(vec2) || Vector2.DistanceSquared(vec1, vec2) <= 0.0001f * 0.0001f;
        }

        public static bool IsNaN(this Vector2 vec)
        {
            return float.IsNaN(vec.X) || float.IsNaN(vec.Y);
        }

        public static bool IsZeroOrNaN(this Vector2 vec)
        {
            return float.IsNaN(vec.X) || float.IsNaN(vec.Y) || vec.LengthSquared() == 0;
        }


        public static Vector2 DirFromTo(this Vector2 A, Vector2 B)
        {
            return Vector2.Normalize(B - A);
        }

        /// <summary>
        /// Returns an angle from -PI to PI
        /// </summary>
        /// <param name="vec"></param>
        /// <param name="makePositive"> true if you need any angle to be positive, recommended to be used alongside originDirAxis</param>
        /// <param name="originDirAxis"> angle will be provided in such way that origin direction for this angle is the given vector </param>
        /// <returns></returns>
        public static float GetAtan2AngleRadians(this Vector2 vec,bool makePositive = false, Vector2? originDirAxis = null)
        {
            var angle = (float)Math.Atan2(vec.Y, vec.X);
            // With a reference direction, both angles are shifted to [0, 2π) and subtracted,
            // giving (-2π, 2π). makePositive then wraps the result into [0, 2π); otherwise it is
            // folded into [-π, π]. Example: vec (0,-1) is -π/2, shifted to 3π/2; origin (1,0)
            // gives 0; the difference 3π/2 is over π and vec was negative, so the result is -π/2.
            if (originDirAxis.HasValue)
            {
                var isNegative = angle < 0;
                if (angle < 0) angle += MathHelper.TwoPi;
                var target = (float)Math.Atan2(originDirAxis.Value.Y, originDirAxis.Value.X);
                if (target < 0) target += MathHelper.TwoPi;
                angle -= target;
                if (angle < 0 & makePositive) angle += MathHelper.TwoPi;
                else if (isNegative && !makePositive && angle > MathHelper.Pi) 
                    angle -= MathHelper.TwoPi;
                else if (!makePositive && angle < -MathHelper.Pi)
                    angle += MathHelper.TwoPi;

            }
            else if(makePositive && angle < 0)
            {
                // Without a reference only negatives change, so atan2's (-π, π] becomes [0, 2π).
                angle += MathHelper.TwoPi;
            }
            return angle;
        }

        /// <summary>
        /// Places the point at z = 0 and applies the full matrix, so any translation in it is
        /// applied as well.
        /// </summary>
        public static Vector3 ProjectOnTo3DPlane(this Vector2 point,ref Matrix rotationMatrix)
        {
            return Vector3.Transform(new Vector3(point.X, point.Y, 0), rotationMatrix);
        }

        public static float Max(this Vector2 vec)
        {
            return Math.Max(vec.X, vec.Y);
        }

        public static bool Is(this Vector4 vec1, Vector4 vec2)
        {
            return vec1.Equals(vec2) || Vector4.DistanceSquared(vec1, vec2) <= 0.0001f * 0.0001f;
        }

        public static bool Is(this IntVector4 vec1, IntVector4 vec2)
        {
            return vec1.Equals(vec2) || IntVector4.DistanceSquared(vec1, vec2) <= 0.0001f * 0.0001f;
        }
    }
}
