/*
 * Shared wireframe states with culling off, so all faces draw. The bias variant shifts depth by
 * -2, so lines can draw over matching filled surfaces.
 */
using Microsoft.Xna.Framework.Graphics;

namespace SandboxLib.States
{
    public static class RasterizerStates
    {
        public static RasterizerState WireFrame = new RasterizerState()
        {
            FillMode = FillMode.WireFrame,
            CullMode = CullMode.None
        };
        public static RasterizerState WireFrameBias = new RasterizerState()
        {
            FillMode = FillMode.WireFrame,
            CullMode = CullMode.None,
            DepthBias = -2.0f
        };
    }
}
