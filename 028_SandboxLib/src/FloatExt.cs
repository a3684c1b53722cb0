/*
 * Float helpers for inclusive range tests, equality within a fixed 0.0001 tolerance, and checks
 * for zero, NaN or infinity.
 */
using System;

namespace SandboxLib {
    public static class FloatExt {
        #region Float

        public static bool IsBetween (this float value, float min, float max)
        {
            // Both bounds inclusive; NaN or min greater than max gives false.
            return value >= min && value <= max;
        }

        public static bool Is (this float value, float value2)
        {
            // Absolute tolerance, so 0.00005f counts as equal to 0.
            return Math.Abs (value - value2) <= 0.0001f;
        }

        public static bool IsZeroOrNaN (this float value)
        {
            return value == 0 || float.IsNaN (value);
        }

        public static bool IsFinite (this float v)
        {
            return !(float.IsInfinity (v) | float.IsNaN (v));
        }
        #endregion
    }
}
