/*
 * Draws text as a billboard in the 3D scene. The static constructor takes the GraphicsDevice and
 * ContentManager from DI and loads the font, so both must be registered before TextVis is first
 * touched. Draw does nothing until dumbCameraPosition is set. It then turns the text toward that
 * camera and renders it through the shared SpriteRenderer.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Foundations;
using SandboxLib.Render._2D;

namespace SandboxLib.Utilities
{
    public static class TextVis
    {
        public static SpriteFont Font;
        public static RenderTarget2D Target;
        public static BasicEffect dumbBasicEffect;
        public static Vector3? dumbCameraPosition = null;

        static TextVis()
        {
            GraphicsDevice device = DI.Import<GraphicsDevice>();
            ContentManager content = DI.Import<ContentManager>();

            Font = content.Load<SpriteFont>("font1");
            Target = new RenderTarget2D(device, 512, 512);
            dumbBasicEffect = new BasicEffect(device) { TextureEnabled = true, VertexColorEnabled = true, };
        }

        public static void Draw(string text, Vector3 worldPosition, float scale, Color? brush = null)
        {
            if (dumbCameraPosition == null || string.IsNullOrEmpty(text))
                return;
            GraphicsDevice device = DI.Import<GraphicsDevice>();
            SpriteRenderer renderer = DI.Import<SpriteRenderer>();

            // Scale is applied first; the billboard then rotates around Vector3.Down to face the
            // camera and places the text at worldPosition.
            dumbBasicEffect.World = Matrix.CreateScale(scale) * Matrix.CreateConstrainedBillboard(worldPosition, dumbCameraPosition.Value, Vector3.Down, null, null);
            dumbBasicEffect.CurrentTechnique.Passes[0].Apply();

            SpriteEffectState state = SpriteEffectState.Default;
            state.BlendState = BlendState.AlphaBlend;
            state.DepthStencilState = DepthStencilState.DepthRead;
            state.RasterizerState = RasterizerState.CullNone;
            state.Effect = dumbBasicEffect;
            // Using half the measured size as origin centres the text on worldPosition; it is also
            // drawn at 0.25 scale.
            Vector2 origin = Font.MeasureString(text) / 2;

            renderer.StartDraw(state);

            renderer.Batch.DrawString(Font, text, Vector2.Zero, brush ?? Color.Red, 0f, origin, 0.25f, SpriteEffects.None, 0f);
            renderer.EndDraw(state);
        }
    }
}
