/*
 * Carries a direction and a handled flag for an input event.
 */
using SandboxLib.Input.Keyboard;
using SandboxLib.Input.Mouse;

namespace SandboxLib.Input.Events
{
    public class EventData
    {
        public Direction Direction { get; set; }
        public bool Handled { get; set; }
    }
}
