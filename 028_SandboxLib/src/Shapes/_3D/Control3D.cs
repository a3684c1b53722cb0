using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Foundations;
using SandboxLib.Render;

namespace SandboxLib.Shapes._3D
{
    /// <summary>
    /// Something drawn in 3D with its own world transform, on the registered graphics device.
    /// </summary>
    public abstract class Control3D
    {
        public Matrix World = Matrix.Identity;

        public GraphicsDevice Device => DI.Import<GraphicsDevice>();

        /// <summary>
        /// Draws with the renderer's current states and shader.
        /// </summary>
        public abstract void Render(IMessageRenderer renderer);

        /// <summary>
        /// Sets the states, shader and world it needs, then draws.
        /// </summary>
        public abstract void RenderWithStates(IMessageRenderer renderer);
    }
}
