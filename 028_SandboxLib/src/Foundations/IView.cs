/*
 * Contract exposing a readable and writable XNA view Matrix.
 */
using Microsoft.Xna.Framework;

namespace SandboxLib.Foundations
{
    public interface IView
    {
        Matrix ViewMatrix { get; set; }
    }
}
