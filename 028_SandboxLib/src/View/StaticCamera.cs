/*
 * Provides a view matrix placed at (0,0,−10) and looking at the origin with +Y up, so it faces
 * along +Z.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SandboxLib.View
{
    public class StaticCamera : SandboxLib.Foundations.IView
    {
        public Matrix ViewMatrix { get; set; }

        public StaticCamera()
        {
            ViewMatrix =
                Matrix.CreateLookAt(
                    new Vector3(0, 0, -10),
                    Vector3.Zero,
                    Vector3.Up
                );
        }
    }
}
