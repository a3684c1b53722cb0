/*
 * Supplies a fixed perspective projection with a 45° vertical field of view, near plane 1 and far
 * plane 100000.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace SandboxLib.View
{
    public class FullScreenProjection : SandboxLib.Foundations.IProjection
    {
        public int Width { get; set; }
        public int Height { get; set; }

        public Matrix ProjectionMatrix { get; set; }

        public FullScreenProjection()
        {
            Width = 1768;
            Height = 992;

            // The aspect is taken once from 1768/992 ≈ 1.78, and later changes to Width or Height
            // do not rebuild this matrix.
            this.ProjectionMatrix = Matrix.CreatePerspectiveFieldOfView((float)(Math.PI / 4), (float)Width / (float)Height, 1f, 100000f);
        }
    }
}
