/*
 * Hole-punch choices by edge and hole count; Unset is 0, the default.
 */
namespace Contracts
{
    public enum Punching
    {
        Unset,
        LeftTwoHoles,
        LeftThreeHoles,
        LeftFourHoles,
        RightTwoHoles,
        RightThreeHoles,
        RightFourHoles,
        TopTwoHoles,
        TopThreeHoles,
        TopFourHoles
    }
}
