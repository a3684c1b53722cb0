/*
 * Describes one mouse event of a frame: its type, the bind it refers to and whether a consumer has
 * handled it.
 */
using System;

using Microsoft.Xna.Framework;

namespace SandboxLib.Input.Mouse
{
    public class MouseEvent
    {
        public readonly MouseEventType Type;
        public readonly MouseBind MouseBind;

        public bool Handled;
        /// <summary>
        /// Once Handled is set, readers of HandledType see None, so later consumers pass over the
        /// event.
        /// </summary>
        public MouseEventType HandledType => Handled ? MouseEventType.None : Type;

        public MouseEvent(MouseEventType type, MouseBind mouseBind)
        {
            Type = type;
            MouseBind = mouseBind;
        }
    }

    public class MouseMovedEvent : MouseEvent
    {
        public readonly Point OldPosition;
        public readonly Point NewPosition;

        /// <summary>
        /// Moved events have no bind, so MouseBind is null for them.
        /// </summary>
        public MouseMovedEvent(Point oldPosition, Point newPosition) : base(MouseEventType.Moved, null)
        {
            OldPosition = oldPosition;
            NewPosition = newPosition;
        }
    }
}
