/*
 * Contract for a system handling input drawn from a MouseEventSystem.
 */
using SandboxLib.Input.Mouse;

namespace SandboxLib.Input.Events
{
    public interface IEventSystem
    {
        void HandleInput(MouseEventSystem mouseEventSignalsManager);
    }
}
