/*
 * Builds the mouse and keyboard state objects, their default bindings and the event systems that
 * join them, and offers one per-frame call that updates both event systems. Mouse.Update is not
 * called here, so the mouse must be polled before UpdateEventSystems if the mouse events are to
 * reflect the current frame.
 */
using SandboxLib.Input.Mouse;
using SandboxLib.Input.Keyboard;

namespace SandboxLib.Input
{
    public class InputHandler
    {
        public readonly Mouse.Mouse Mouse;
        public readonly Keyboard.Keyboard Keyboard;

        public readonly MouseBindings MouseBindings;
        public readonly KeyBindings KeyboardBindings;

        public readonly MouseEventSystem MouseEventSystem;
        public readonly KeyboardEventSystem KeyboardEventSystem;

        public InputHandler()
        {
            Mouse = new Mouse.Mouse();
            Keyboard = new Keyboard.Keyboard();

            MouseBindings = new MouseBindings();
            KeyboardBindings = new KeyBindings();

            MouseEventSystem = new MouseEventSystem(Mouse, MouseBindings);
            KeyboardEventSystem = new KeyboardEventSystem(Keyboard, KeyboardBindings);
        }

        /// <summary>
        /// The optional viewport goes only to the mouse system, which uses it to test whether the
        /// pointer is inside.
        /// </summary>
        public void UpdateEventSystems(Microsoft.Xna.Framework.Graphics.Viewport? viewPortOverride = null)
        {
            MouseEventSystem.Update(viewPortOverride);
            KeyboardEventSystem.Update();
        }
    }
}
