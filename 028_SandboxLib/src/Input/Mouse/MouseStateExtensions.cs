/*
 * Reads the state of one MouseButton from an XNA MouseState, so code can choose the button by
 * value.
 */
using System;
using Microsoft.Xna.Framework.Input;

namespace SandboxLib.Input.Mouse
{
    public static class MouseStateExtensions
    {
        public static ButtonState Button(this MouseState state, MouseButton button)
        {
            switch (button)
            {
                case MouseButton.Left:
                    return state.LeftButton;                    
                case MouseButton.Right:
                    return state.RightButton;
                case MouseButton.Middle:
                    return state.MiddleButton;
                // Only Left, Right and Middle are mapped; any other button throws.
                default:
                    throw new Exception();
            }
        }
    }
}
