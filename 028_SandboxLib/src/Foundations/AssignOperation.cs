/*
 * Works out the final value of an assignment or compound assignment, then animates the target
 * variable from its current value to that result. The constructor evaluates the left-hand
 * expression once, then compiles a setter that writes start + (target - start) * p into that
 * expression. For example, with a start of 10 and AddAssign 4, the target is 14, and p = 0.25
 * writes 11. Animate steps p from 0 to 1 on a worker task while visualisation is on, and otherwise
 * writes the final value at once.
 */
using System;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Sandbox.Visualisation;

namespace SandboxLib.Foundations
{
    public class AssignOperation<T>
    {
        Func<T> lhsCompiled;
        Action<float> animationExpr;

        public AssignOperation(Expression<Func<T>> lhsExpr, ExpressionType op, T rhsValue)
        {
            T target;
            switch (op)
            {
                case ExpressionType.Assign:
                    target = rhsValue;
                    break;
                case ExpressionType.AddAssign:
                    // Compute builds and runs the arithmetic on the current left-hand value.
                    // Expression.Add throws if T defines no + operator.
                    target = Compute(Expression.Add(lhsExpr.Body, Expression.Constant(rhsValue)));
                    break;
                case ExpressionType.SubtractAssign:
                    target = Compute(Expression.Subtract(lhsExpr.Body, Expression.Constant(rhsValue)));
                    break;
                case ExpressionType.DivideAssign:
                    target = Compute(Expression.Divide(lhsExpr.Body, Expression.Constant(rhsValue)));
                    break;
                case ExpressionType.MultiplyAssign:
                    target = Compute(Expression.Multiply(lhsExpr.Body, Expression.Constant(rhsValue)));
                    break;
                default:
                    throw new NotSupportedException();
            }
            // The start and target values are both fixed here as constants. A change to the
            // variable between construction and Animate is overwritten by the animation.
            T _lhs = lhsExpr.Compile().Invoke();
            var incomingParam = Expression.Parameter(typeof(float), "input");
            var difference = Expression.Subtract(Expression.Constant(target), Expression.Constant(_lhs));
            // For primitive T, the difference is scaled in double and converted back, which
            // truncates. For an int going from 10 to 14 at p = 0.3, 4 * 0.3 = 1.2 becomes 1. Other
            // types need a * operator that takes a float, such as a vector.
            var deltaFunc = typeof(T).IsPrimitive
                ? (Expression)Expression.Convert(
                    Expression.Multiply(
                        Expression.Convert(difference, typeof(double)),
                        Expression.Convert(incomingParam, typeof(double))
                        ),
                    typeof(T))
                : Expression.Multiply(
                    difference,
                    incomingParam
                    );
            var slopeFunc = Expression.Add(Expression.Constant(_lhs), deltaFunc);

            // Expression.Assign needs lhsExpr.Body to be writable, such as a field, property or
            // captured variable. Otherwise it throws here.
            var expr = Expression.Lambda<Action<float>>(Expression.Assign(lhsExpr.Body, slopeFunc), incomingParam);
            animationExpr = expr.Compile();

            this.lhsCompiled = lhsExpr.Compile();
        }

        T Compute(Expression expression)
        {
            var func = Expression.Lambda<Func<T>>(expression).Compile();
            return func.Invoke();
        }

        public void Animate(float seconds = 0.5f)
        {
            if (VisualisationCore.On)
            {
                // The loop writes the value as fast as it can. Because task.Wait blocks the
                // caller, Animate returns only after the animation ends.
                var task = Task.Run(() =>
                {
                    Atom.VisualiserAnimationInProcess = true;
                    var watch = new Stopwatch();
                    watch.Start();
                    float p;
                    while (watch.Elapsed.TotalSeconds < seconds)
                    {
                        p = (float)(watch.Elapsed.TotalSeconds / seconds);
                        animationExpr(p);
                    }
                    // The loop exits with p below 1, so this final call makes the value land
                    // exactly on the target.
                    animationExpr(1.0f);
                    watch.Stop();
                    Atom.VisualiserAnimationInProcess = false;
                });
                task.Wait();
            }
            else
            {
                animationExpr(1.0f);
            }
        }
    }
}
