/*
 * Nine anchor points of a three-by-three grid, listed row by row from the top left.
 */
namespace Contracts
{
    public enum Position
    {
        TopLeft,
        TopCenter,
        TopRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        BottomLeft,
        BottomCenter,
        BottomRight
    }
}
