/*
 * Shares one default quad, created with the DI device on first use. It draws that quad at any
 * world matrix by overwriting its World before rendering.
 */
using SandboxLib;
using SandboxLib.Utils;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Render;

namespace SandboxLib.Shapes._3D  {
    public static class QuadVis {
        private static Quad quad;

        static QuadVis () {
            quad = new Quad (null);
        }

        public static void Render (IMessageRenderer renderer, Matrix world, Color tint) {
            quad.World = world;
            quad.Render (renderer);
        }
    }
}
