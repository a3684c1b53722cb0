/*
 * Byte-backed key event kinds: first down, down, and first up.
 */
namespace SandboxLib.Input.Keyboard
{
    public enum KeyEventType : byte
    {
        OnKeyFirstDown,
        OnKeyDown,
        OnKeyFirstUp
    }
}
