/*
 * The two directions an event travels: tunnelling down or bubbling up.
 */
namespace SandboxLib.Input.Events
{
    public enum Direction
    {
        TunnelDown,
        BubbleUp
    }
}
