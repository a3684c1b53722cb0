/*
 * Routes a MouseEvent to the C# events a node exposes, picked by event type and by its bind's name
 * ("Primary", "Secondary" or "Middle"), and returns whether a handler claimed it. Each path
 * returns false when nothing is subscribed. Any other bind name, or an unlisted event type, throws
 * NotSupportedException. On release the FirstUp handlers run first and the Click handlers see the
 * event only if those returned false, so a click is raised on the frame the button goes up.
 */
using System;

using SandboxLib.Input.Mouse;
using SandboxLib.Structures;

namespace SandboxLib.Input.Events
{
    public class EventNode : TreeNode
    {
        public event EventNodeEventHandler<MouseEventArgs> OnMousePrimaryFirstDown;
        public event EventNodeEventHandler<MouseEventArgs> OnMouseSecondaryFirstDown;
        public event EventNodeEventHandler<MouseEventArgs> OnMouseMiddleFirstDown;

        public event EventNodeEventHandler<MouseEventArgs> OnMousePrimaryDown;
        public event EventNodeEventHandler<MouseEventArgs> OnMouseSecondaryDown;
        public event EventNodeEventHandler<MouseEventArgs> OnMouseMiddleDown;

        public event EventNodeEventHandler<MouseEventArgs> OnMousePrimaryFirstUp;
        public event EventNodeEventHandler<MouseEventArgs> OnMouseSecondaryFirstUp;
        public event EventNodeEventHandler<MouseEventArgs> OnMouseMiddleFirstUp;

        public event EventNodeEventHandler<MouseEventArgs> OnMousePrimaryClick;
        public event EventNodeEventHandler<MouseEventArgs> OnMouseSecondaryClick;
        public event EventNodeEventHandler<MouseEventArgs> OnMouseMiddleClick;

        public event EventNodeEventHandler<MouseMovedEventArgs> OnMouseMoved;
        public event EventNodeEventHandler<MouseMovedEventArgs> OnMouseEnter;
        public event EventNodeEventHandler<MouseMovedEventArgs> OnMouseLeave;

        /// <summary>
        /// With several subscribers, the returned bool is the last handler's result, because
        /// invoking a multicast delegate that returns a value yields only the final handler's
        /// value.
        /// </summary>
        public bool CallMouseEvent(SandboxLib.Input.Mouse.MouseEvent mouseEvent)
        {
            switch (mouseEvent.Type)
            {
                case MouseEventType.FirstDown:
                    if (mouseEvent.MouseBind.Name == "Primary")
                        return OnMousePrimaryFirstDown != null ? OnMousePrimaryFirstDown(this,
                            new MouseEventArgs(mouseEvent)) : false;
                    if (mouseEvent.MouseBind.Name == "Secondary")
                        return OnMouseSecondaryFirstDown != null ? OnMouseSecondaryFirstDown(this,
                            new MouseEventArgs(mouseEvent)) : false;
                    if (mouseEvent.MouseBind.Name == "Middle")
                        return OnMouseMiddleFirstDown != null ? OnMouseMiddleFirstDown(this,
                            new MouseEventArgs(mouseEvent)) : false;

                    throw new NotSupportedException();
                // MouseEventSystem sends Down on every frame the bind stays held after its
                // FirstDown frame.
                case MouseEventType.Down:
                    if (mouseEvent.MouseBind.Name == "Primary")
                        return OnMousePrimaryDown != null ? OnMousePrimaryDown(this,
                            new MouseEventArgs(mouseEvent)) : false;
                    if (mouseEvent.MouseBind.Name == "Secondary")
                        return OnMouseSecondaryDown != null ? OnMouseSecondaryDown(this,
                            new MouseEventArgs(mouseEvent)) : false;
                    if (mouseEvent.MouseBind.Name == "Middle")
                        return OnMouseMiddleDown != null ? OnMouseMiddleDown(this,
                            new MouseEventArgs(mouseEvent)) : false;

                    throw new NotSupportedException();
                case MouseEventType.FirstUp:
                    if (mouseEvent.MouseBind.Name == "Primary")
                    {
                        // FirstUp and Click each get their own MouseEventArgs, but both wrap the
                        // same MouseEvent.
                        bool handled = OnMousePrimaryFirstUp?.Invoke(this,
                            new MouseEventArgs(mouseEvent)) ?? false;
                        if (!handled)
                            handled = OnMousePrimaryClick?.Invoke(this,
                                new MouseEventArgs(mouseEvent)) ?? false;
                        return handled;
                    }

                    if (mouseEvent.MouseBind.Name == "Secondary")
                    {
                        bool handled = OnMouseSecondaryFirstUp?.Invoke(this,
                            new MouseEventArgs(mouseEvent)) ?? false;
                        if (!handled)
                            handled = OnMouseSecondaryClick?.Invoke(this,
                                new MouseEventArgs(mouseEvent)) ?? false;
                        return handled;
                    }

                    if (mouseEvent.MouseBind.Name == "Middle")
                    {
                        bool handled = OnMouseMiddleFirstUp?.Invoke(this,
                            new MouseEventArgs(mouseEvent)) ?? false;
                        if (!handled)
                            handled = OnMouseMiddleClick?.Invoke(this,
                                new MouseEventArgs(mouseEvent)) ?? false;
                        return handled;
                    }

                    throw new NotSupportedException();
                // Moved events carry no bind, so no name is checked; the as-cast leaves the args'
                // Event null if the instance is not a MouseMovedEvent.
                case MouseEventType.Moved:
                    return OnMouseMoved != null ? OnMouseMoved(this,
                        new MouseMovedEventArgs(mouseEvent as MouseMovedEvent)) : false;
                default:
                    throw new NotSupportedException();

            }
        }

        /// <summary>
        /// Enter and Leave are never reached through CallMouseEvent; the caller decides when the
        /// pointer crosses this node, and a non-MouseMovedEvent argument gives args whose Event is
        /// null.
        /// </summary>
        public bool CallMouseEnterEvent(MouseEvent mouseEvent)
        {
            return OnMouseEnter != null ? OnMouseEnter(this,
                        new MouseMovedEventArgs(mouseEvent as MouseMovedEvent)) : false;
        }

        public bool CallMouseLeaveEvent(MouseEvent mouseEvent)
        {
            return OnMouseLeave != null ? OnMouseLeave(this,
                        new MouseMovedEventArgs(mouseEvent as MouseMovedEvent)) : false;
        }
    }
}
