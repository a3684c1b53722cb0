/*
 * Wraps mouse events for the handlers EventNode raises, with a separate type for movement.
 */
using System;

namespace SandboxLib.Input.Mouse
{
    public class MouseEventArgs : EventArgs
    {
        public readonly MouseEvent Event;
        public MouseEventArgs(MouseEvent mouseEvent)
        {
            Event = mouseEvent;
        }
    }

    public class MouseMovedEventArgs : EventArgs
    {
        public readonly MouseMovedEvent Event;
        public MouseMovedEventArgs(MouseMovedEvent mouseEvent)
        { Event = mouseEvent; }
    }
}
