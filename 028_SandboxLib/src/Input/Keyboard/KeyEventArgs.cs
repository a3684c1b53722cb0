/*
 * Event arguments that name the key bind an event refers to.
 */
using System;

namespace SandboxLib.Input.Keyboard
{
    public class KeyEventArgs : EventArgs
    {
        public KeyBind KeyBind;
        public KeyEventArgs()
        { }
    }
}
