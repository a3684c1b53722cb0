/*
 * Lists animation interpolation modes with fixed integer values zero through two.
 */
namespace Ode.Animation
{
    public enum AnimInterpolation
    {
        Lerp = 0,
        SLerp = 1,
        Cubic = 2
    }
}
