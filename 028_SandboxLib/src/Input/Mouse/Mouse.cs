/*
 * Keeps the current and previous XNA mouse states so callers can compare two successive polls.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace SandboxLib.Input.Mouse
{
    public class Mouse
    {
        public MouseState prevState;
        public MouseState curState;

        public Vector2 MoveDelta;

        public Mouse()
        {
        }

        public void Update()
        {
            // Call once per frame; before the first call both states are default values, and after
            // one call prevState is still default.
            prevState = curState;
            curState = Microsoft.Xna.Framework.Input.Mouse.GetState();
        }

        /// <summary>
        /// Reads only the current state, so it reports held buttons, not new presses; any button
        /// other than Left, Right or Middle throws.
        /// </summary>
        public bool ButtonDown(MouseButton button)
        {
            switch (button)
            {
                case MouseButton.Left:
                    // Only Left, Right and Middle are handled here.
                    return curState.LeftButton == ButtonState.Pressed;
                case MouseButton.Right:
                    return curState.RightButton == ButtonState.Pressed;
                case MouseButton.Middle:
                    return curState.MiddleButton == ButtonState.Pressed;
                default:
                    throw new Exception(); 
            }
        }
    }
}
