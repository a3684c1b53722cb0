/*
 * Wraps a polling predicate and a factory for event arguments. Poll re-evaluates the predicate and
 * stores the result in On. GetArgs builds new arguments on every call, whatever On holds.
 */
using System;

namespace SandboxLib.Foundations
{
    public class Signal<TEventArgs> : ISignal
        where TEventArgs : EventArgs
    {
        public bool On { get; private set; }
        private Func<bool> pollSignalFunc;
        private Func<TEventArgs> eventArgsFunc;

        public Signal(Func<bool> pollSignalFunc, Func<TEventArgs>eventArgsFunc)
        {
            this.pollSignalFunc = pollSignalFunc;
            this.eventArgsFunc = eventArgsFunc;
        }

        public bool Poll()
        {
            return On = pollSignalFunc();
        }

        public EventArgs GetArgs()
        {
            return eventArgsFunc.Invoke();
        }
    }
}
