/*
 * Contract for a pollable signal that also supplies its event arguments.
 */
using System;

namespace SandboxLib.Foundations
{
    public interface ISignal
    {
        bool Poll();
        EventArgs GetArgs();
    }
}
