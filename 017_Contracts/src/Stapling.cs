/*
 * Staple positions and counts; Unset is 0, the default value.
 */
namespace Contracts
{
    public enum Stapling
    {
        Unset,
        TopLeftOneStaple,
        TopRightOneStaple,
        TopTwoStaples,
        LeftTwoStaples,
        RightTwoStaples
    }
}
