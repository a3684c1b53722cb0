/*
 * Handler delegate taking an EventNode and EventArgs-derived arguments, returning bool.
 */
using System;

namespace SandboxLib.Input.Events
{
    public delegate bool EventNodeEventHandler<T>(EventNode node, T eventArgs) where T : EventArgs;
}
