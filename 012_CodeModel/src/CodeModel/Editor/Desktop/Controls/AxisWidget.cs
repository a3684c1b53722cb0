using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Render;

namespace CodeModel.Editor.Desktop.Controls
{
    /// <summary>
    /// The view's axes in its lower left corner: X red, Y green, Z blue, turned as the camera turns.
    /// </summary>
    public static class AxisWidget
    {
        const int Size = 80;

        static readonly VertexPositionColor[] axes =
        {
            new VertexPositionColor(Vector3.Zero, Color.Red), new VertexPositionColor(Vector3.UnitX, Color.Red),
            new VertexPositionColor(Vector3.Zero, Color.Lime), new VertexPositionColor(Vector3.UnitY, Color.Lime),
            new VertexPositionColor(Vector3.Zero, Color.Blue), new VertexPositionColor(Vector3.UnitZ, Color.Blue),
        };

        public static void DrawAxisWidget(IMessageRenderer r, Viewport viewport, Matrix projection, Matrix view)
        {
            var device = r.Device;
            var oldViewport = device.Viewport;
            device.Viewport = new Viewport(viewport.X, viewport.Y + viewport.Height - Size, Size, Size);

            // The camera's turn alone, the axes 3 units in front of it.
            var turn = view;
            turn.Translation = new Vector3(0, 0, -3);
            r.SetShaderVariant(ShaderVariants.BASIC_DEFAULT);
            r.ShaderGlobal_World = Matrix.Identity;
            r.ShaderGlobal_ViewProjection = turn * Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, 1, 0.1f, 10);
            r.EachShaderPassApply(() => device.DrawUserPrimitives(PrimitiveType.LineList, axes, 0, 3));

            device.Viewport = oldViewport;
        }
    }
}
