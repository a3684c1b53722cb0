// Stand-in for PostSharp's aspect types (not served). PostSharp weaves an aspect's OnEntry/OnExit
// into every method it marks at build time; nothing weaves them here, so a marked method runs as
// written and its aspect is never called.
using System;
using System.Reflection;

namespace PostSharp.Aspects
{
    public class MethodExecutionArgs
    {
        public MethodBase Method { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Constructor, AllowMultiple = true)]
    public abstract class OnMethodBoundaryAspect : Attribute
    {
        public virtual void OnEntry(MethodExecutionArgs args)
        {
        }

        public virtual void OnExit(MethodExecutionArgs args)
        {
        }
    }
}

namespace PostSharp.Extensibility
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MulticastAttributeUsageAttribute : Attribute
    {
        public bool PersistMetaData { get; set; }
    }
}
