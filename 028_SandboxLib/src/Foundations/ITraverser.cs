/*
 * Fluent traversal contract: AddOperation and Visualise return the traverser for chaining, and
 * Call's callback returns a TraversalOptions value for each item.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SandboxLib.Foundations
{
    public enum TraversalOptions
    {
        Continue,
        SkipRemainingSiblings,
        End
    }

    public interface ITraverser<T>
    {
        ITraverser<T> AddOperation(Expression<Action<IEnumerable<T>>> operation);
        ITraverser<T> Visualise(Action<T> action);
        void Call(Func<T, TraversalOptions> action);
    }
}
