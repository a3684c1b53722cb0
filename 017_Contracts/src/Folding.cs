/*
 * Folding choices; Unset is 0, so the trailing comments match each member's value.
 */
namespace Contracts
{
    public enum Folding
    {
        Unset,
        InHalf, // 1
        InHalfAllTogether, // 2
        Letter, // 3
        ZShaped // 4
    }
}
