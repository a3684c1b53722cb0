/*
 * Keeps the current and previous keyboard snapshots, so that key state can be compared between two
 * Update calls.
 */
using Microsoft.Xna.Framework.Input;

namespace SandboxLib.Input.Keyboard
{
    public class Keyboard
    {
        public KeyboardState prevState;
        public KeyboardState curState;
        public Keyboard()
        { }

        public void Update()
        {
            // The copy must come before reading the new state, or both fields would hold the same
            // snapshot.
            prevState = curState;
            curState = Microsoft.Xna.Framework.Input.Keyboard.GetState();
        }

        public bool IsKeyDown(Keys key)
        {
            return curState.IsKeyDown(key);
        }

        public bool WasPressed(Keys key)
        {
            // True only on the update where the key was down before and is up now.
            return prevState.IsKeyDown(key) && curState.IsKeyUp(key);
        }

    }
}
