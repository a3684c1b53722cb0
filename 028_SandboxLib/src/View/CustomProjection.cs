/*
 * Builds a 45° perspective projection from the stored width and height, with near plane 0.1 and
 * far plane 100000.
 */
using Microsoft.Xna.Framework;
using SandboxLib.Foundations;

namespace SandboxLib.View
{
    public class CustomProjection:IProjection
    {

        public int Width { get; set; }
        public int Height { get; set; }
        public Matrix ProjectionMatrix { get; set; }


        public void CalculateMatrix()
        {
            // Setting Width or Height does not rebuild ProjectionMatrix until CalculateMatrix runs
            // again; a zero height falls back to aspect ratio 1.
            var ratio = Height == 0 ?
                1.0f : (float)Width / Height;
            ProjectionMatrix = Matrix.CreatePerspectiveFieldOfView(
                MathHelper.PiOver4, ratio, 0.1f, 100000);
        }
        public CustomProjection(int width,int height)
        {
            Width = width;
            Height = height;
            CalculateMatrix();
        }
    }
}
