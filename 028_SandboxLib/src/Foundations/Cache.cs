/*
 * Stores the latest result of a function. Value changes only when Invoke runs the function again.
 */
using System;

namespace SandboxLib.Foundations
{
    public class Cache<T>
    {
        public T Value;
        private Func<T> invokeFunc;

        public Cache(Func<T> invokeFunc)
        {
            this.invokeFunc = invokeFunc;
        }

        public T Invoke()
        {
            return Value = invokeFunc.Invoke();
        }
    }
}
