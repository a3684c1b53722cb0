/*
 * Simplex or duplex choice; Unset is 0 and the default.
 */
namespace Contracts
{
    public enum SideFinishingOption
    {
        Unset,
        Duplex,
        Simplex,
        DuplexLongEdge,
        DuplexShortEdge
    }
}
