/*
 * Binding edge choices; Unset is value 0 and therefore the default.
 */
namespace Contracts
{
    public enum Binding
    {
        Unset,
        Top,
        Left,
        Right,
        LongEdge,
        ShortEdge
    }
}
