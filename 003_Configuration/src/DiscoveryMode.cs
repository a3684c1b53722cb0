/*
 * How locations are found; LocationConfiguration.Update switches to DhcpOption9 whenever it
 * receives network entries.
 */
namespace Configuration
{
    public enum DiscoveryMode
    {
        DhcpOption9 = 0,
        Manual = 1,
    }
}
