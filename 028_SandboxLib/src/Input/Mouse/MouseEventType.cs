namespace SandboxLib.Input.Mouse
{
    public enum MouseEventType
    {
        None,
        FirstDown, // down and previously up
        Down, // always true while the button is down
        FirstUp, // up and previously down
        Moved
    }
}
