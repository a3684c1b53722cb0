/*
 * Maps a Resolution to a DPI. ToDpi checks the default value first (0), then Low (36), and gives
 * 150 otherwise; ToNonZeroDpi gives 150 for High and 36 for everything else.
 */
using Contracts;

namespace Configuration
{
    public static class ResolutionExtensions
    {
        public static int ToDpi(this Resolution resolution)
        {
            return resolution == default(Resolution) ? 0 : resolution == Resolution.Low ? 36 : 150;
        }

        public static int ToNonZeroDpi(this Resolution resolution)
        {
            return resolution == Resolution.High ? 150 : 36;
        }
    }
}
