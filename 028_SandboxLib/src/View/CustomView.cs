/*
 * Holds a settable view matrix for IView; nothing here computes it.
 */
using Microsoft.Xna.Framework;
using SandboxLib.Foundations;

namespace SandboxLib.View
{
    public class CustomView:IView
    {
        public Matrix ViewMatrix { get; set; }
    }
}
