/*
 * Brackets each method it decorates with a push and a pop of VisualisationCore's option stack, so
 * the stack's top follows the innermost decorated method still running.
 */
using System;
using System.Runtime.CompilerServices;
using PostSharp.Aspects;

namespace Sandbox.Visualisation
{
    [Serializable]
    [PostSharp.Extensibility.MulticastAttributeUsage(PersistMetaData = true)]
    public class AlgorithmVisualisation : OnMethodBoundaryAspect
    {
        public override void OnEntry(MethodExecutionArgs args)
        {
            VisualisationCore.Push(args.Method);
        }

        private string GetPath(
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            return sourceFilePath;
        }

        /// <summary>
        /// PostSharp runs this after the method body, whether it returned or threw, so each pop
        /// stays paired with its push.
        /// </summary>
        public override void OnExit(MethodExecutionArgs args)
        {
            VisualisationCore.Pop();
        }
    }
}
