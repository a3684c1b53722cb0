/*
 * Names the four sides of a rectangle in order: top, right, bottom, left.
 */
namespace SandboxLib.Shapes._2D
{
    public enum RectangleFSideOptions
    {
        TopSide,
        RightSide,
        BottomSide,
        LeftSide
    }
}
