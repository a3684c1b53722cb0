using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Shapes._3D;

namespace SandboxLib.Shaders
{
    public class RestoreDepthBuffer
        : Effe
    {
        public VertexPositionTextureQuad quad;

        public static RestoreDepthBuffer Instance;
        static RestoreDepthBuffer()
        {
            // Built on first use of the type, which loads the shader through the ContentManager
            // taken from the DI container.
            Instance = new RestoreDepthBuffer();
        }

        public RestoreDepthBuffer() : base("Shaders\\RestoreDepthBuffer")
        {
            // The quad's corners are given as (-1, -1) and (1, 1).
            quad = new VertexPositionTextureQuad(Vector2.One * -1f, Vector2.One);
        }

        public void DrawFullscreenQuad(Texture2D depthTexture,Color rt1ClearColour)
        {
            // Picks the one-target technique, which reads a single clear colour.
            SetTechnique("RenderTargetsCount_1");

            this["ClearColour"].SetValue(rt1ClearColour.ToVector4());
            DrawFullscreenQuad(depthTexture);
        }

        public void DrawFullscreenQuad(Texture2D depthTexture, Color rt1ClearColour,Color rt2ClearColour)
        {
            // The two-target technique needs both clear colours set before the shared draw.
            SetTechnique("RenderTargetsCount_2");

            this["ClearColour"].SetValue(rt1ClearColour.ToVector4());
            this["ClearColour2"].SetValue(rt2ClearColour.ToVector4());
            DrawFullscreenQuad(depthTexture);
        }

        private void DrawFullscreenQuad(Texture2D depthTexture)
        {
            // The depth map is set last and Apply comes after every parameter, so the values take
            // effect before the quad is rendered.
            this["Depthmap"].SetValue(depthTexture);
            Apply();
            quad.Render();
        }
    }
}
