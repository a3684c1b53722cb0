/*
 * Turns each frame's held mouse binds into a list of typed events by comparing them with the binds
 * held on the previous frame. Update must run once per frame after Mouse.Update. It rebuilds
 * MouseEvents, which the Primary, Secondary and Middle properties then search. At the end the two
 * bind lists are swapped rather than reallocated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Foundations;

namespace SandboxLib.Input.Mouse
{
    public class MouseEventSystem
    {
        public readonly GraphicsDevice Device;

        public readonly Mouse Mouse;
        public readonly MouseBindings Bindings;

        public List<MouseBind> CurrentDownActions;
        public List<MouseBind> PreviousDownActions;

        public bool WindowContainsMouse = false;

        /// <summary>
        /// Returns the type of the first event for that bind, or None if there is none or it was
        /// marked handled; the ?. skips Moved events, whose bind is null.
        /// </summary>
        public MouseEventType Primary => MouseEvents.FirstOrDefault(ev => ev.MouseBind?.Name == "Primary")?.HandledType ?? MouseEventType.None;
        public MouseEventType Secondary => MouseEvents.FirstOrDefault(ev => ev.MouseBind?.Name == "Secondary")?.HandledType ?? MouseEventType.None;
        public MouseEventType Middle => MouseEvents.FirstOrDefault(ev => ev.MouseBind?.Name == "Middle")?.HandledType ?? MouseEventType.None;

        public readonly List<MouseEvent> MouseEvents;

        public MouseEventSystem(Mouse mouse, MouseBindings bindings)
        {
            Device = DI.Import<GraphicsDevice>();

            Mouse = mouse;
            Bindings = bindings;

            CurrentDownActions = new List<MouseBind>();
            PreviousDownActions = new List<MouseBind>();

            MouseEvents = new List<MouseEvent>();
        }

        public void Update(Viewport? viewPortOverride = null)
        {
            // When the pointer is outside the viewport, Update returns below with an empty event
            // list and leaves PreviousDownActions unchanged. A bind still held on return then gets
            // Down rather than FirstDown, and one released in the meantime gets FirstUp.
            MouseEvents.Clear();
            CurrentDownActions.Clear();

            var viewport = viewPortOverride ?? Device.Viewport;
            if (!(WindowContainsMouse = viewport.Bounds.Contains(Mouse.curState.Position)))
                return;                        

            Bindings.GetDownActions(Mouse, ref CurrentDownActions);

            foreach (MouseBind action in CurrentDownActions)
            {
                // MouseBind does not override Equals, so this finds the same instance; that works
                // because both lists are filled from the same Bindings.Actions.
                int index = PreviousDownActions.FindIndex(new Predicate<MouseBind>(a => a.Equals(action)));
                if (index == -1)
                    MouseEvents.Add(new MouseEvent(MouseEventType.FirstDown, action));
                else
                {
                    MouseEvents.Add(new MouseEvent(MouseEventType.Down, action));
                    // Removing each match leaves only binds held last frame but not now, and these
                    // become FirstUp below. Example: previous {Primary} and current {Primary,
                    // Secondary} yield Primary Down, Secondary FirstDown and no FirstUp.
                    PreviousDownActions.RemoveAt(index);
                }
            }

            foreach (MouseBind actionUp in PreviousDownActions)
            {
                MouseEvents.Add(new MouseEvent(MouseEventType.FirstUp, actionUp));
            }

            // Movement is reported only while the pointer is inside the viewport, since the early
            // return above skips this.
            if (!Mouse.curState.Position.Equals(Mouse.prevState.Position))
            {
                MouseEvents.Add(new MouseMovedEvent(Mouse.prevState.Position, Mouse.curState.Position));
            }

            // After the swap, CurrentDownActions holds the leftover released binds, which the next
            // Update clears before use.
            List<MouseBind> tempList = PreviousDownActions;
            PreviousDownActions = CurrentDownActions;
            CurrentDownActions = tempList;
        }
    }
}
