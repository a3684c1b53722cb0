/*
 * The five mouse buttons: left, middle, right and two extra buttons.
 */
namespace SandboxLib.Input.Mouse
{
    public enum MouseButton
    {
        Left,
        Middle,
        Right,
        XButton1,
        XButton2
    }
}
