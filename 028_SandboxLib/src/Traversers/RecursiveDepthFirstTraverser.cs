/*
 * Walks a graph of T depth first, recursing from a start node through a child-selector expression
 * while a callback steers the walk. Create wraps the two expressions. AddOperation chains further
 * calls onto the child selector, Visualise registers an observer, and Call starts the recursion.
 * Call compiles both expressions on its first run only, so operations added after the first Call
 * are not seen by later walks.
 */
using SandboxLib.Foundations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SandboxLib.Traversers
{
    public static class RecursiveDepthFirstTraverser
    {
        public static RecursiveDepthFirstTraverser<T> Create<T>(Expression<Func<T>> startNode, Expression<Func<T, IEnumerable<T>>> childNodesFunc)
        {
            return new RecursiveDepthFirstTraverser<T>(startNode, childNodesFunc);
        }
    }

    public class RecursiveDepthFirstTraverser<T> : ITraverser<T>
    {
        private Expression<Func<T>> startNodeFunc;
        private Expression<Func<T, IEnumerable<T>>> childNodesFunc;
        private Func<T> compiledStartNodeFunc;
        private Func<T, IEnumerable<T>> compiledChildNodesFunc;
        private Action<T> visualiseAction;
        private Func<T, TraversalOptions> traverseFunc;

        internal RecursiveDepthFirstTraverser(Expression<Func<T>> startNodeFunc, Expression<Func<T, IEnumerable<T>>> childNodesFunc)
        {
            this.startNodeFunc = startNodeFunc;
            this.childNodesFunc = childNodesFunc;
        }

        /// <summary>
        /// The operation's body must be a method call, or the cast gives null and the next line
        /// throws. For a static (extension) call such as x =&gt; x.Where(p), the first argument is
        /// replaced by the child selector's body and the rest are kept. For an instance call, the
        /// method is invoked on that body with the original arguments.
        /// </summary>
        public ITraverser<T> AddOperation(Expression<Action<IEnumerable<T>>> operation)
        {
            var operationBody = operation.Body as MethodCallExpression;
            MethodCallExpression methodCallExpression;

            if (operationBody.Method.IsStatic)
            {
                methodCallExpression = Expression.Call(operationBody.Method, new[] { childNodesFunc.Body }.Concat(operationBody.Arguments.Skip(1)));
            }
            else
            {
                methodCallExpression = Expression.Call(childNodesFunc.Body, operationBody.Method, operationBody.Arguments);
            }
            childNodesFunc = Expression.Lambda<Func<T, IEnumerable<T>>>(methodCallExpression, childNodesFunc.Parameters.Single());

            return this;
        }

        public ITraverser<T> Visualise(Action<T> visualiseAction)
        {
            this.visualiseAction = visualiseAction;
            return this;
        }

        /// <summary>
        /// The callback is kept in a field because TraversalBody reads it at every level of the
        /// recursion.
        /// </summary>
        public void Call(Func<T, TraversalOptions> traverseFunc)
        {
            this.traverseFunc = traverseFunc;

            if (compiledStartNodeFunc == null)
            {
                compiledStartNodeFunc = startNodeFunc.Compile();
            }

            if (compiledChildNodesFunc == null)
            {
                compiledChildNodesFunc = childNodesFunc.Compile();
            }

            TraversalBody(compiledStartNodeFunc.Invoke());
        }

        /// <summary>
        /// Example: A has children B, C and D. If B's callback returns SkipRemainingSiblings, B's
        /// children are still visited. A then leaves its loop and returns Continue, so C and D are
        /// skipped but A's own siblings are not. End returns at once without visiting children, and
        /// every ancestor returns End too.
        /// </summary>
        TraversalOptions TraversalBody(T node)
        {
            var bubbleOption = TraversalOptions.Continue;

            visualiseAction?.Invoke(node);
            var traverseOption = traverseFunc(node);
            switch (traverseOption)
            {
                case TraversalOptions.SkipRemainingSiblings:
                    bubbleOption = TraversalOptions.SkipRemainingSiblings;
                    goto case TraversalOptions.Continue;
                case TraversalOptions.End:
                    return TraversalOptions.End;
                case TraversalOptions.Continue:
                default:
                    foreach (var childNode in compiledChildNodesFunc(node))
                    {
                        traverseOption = TraversalBody(childNode);
                        switch (traverseOption)
                        {
                            case TraversalOptions.SkipRemainingSiblings:
                                traverseOption = TraversalOptions.Continue;
                                return traverseOption;
                            case TraversalOptions.End:
                                traverseOption = TraversalOptions.End;
                                return traverseOption;
                        }
                    }
                    break;
            }
            return bubbleOption;
        }
    }
}
