/*
 * Pairs a name with an array of XNA Keys forming a combination.
 */
using Microsoft.Xna.Framework.Input;

namespace SandboxLib.Input.Keyboard
{
    public struct KeyBind
    {
        public string Name;
        public Keys[] KeyCombo;
    }
}
