/*
 * Axis-aligned rectangle with its own visualiser, created in the constructor. Render stretches a
 * 1x1 white texture over Area and colours it with Tint through the sprite renderer; Update does
 * nothing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Quaternion = Microsoft.Xna.Framework.Quaternion;
using SandboxLib.Foundations;
using SandboxLib.GameMath;
using SandboxLib.Render;
using SandboxLib.Shapes;

namespace SandboxLib.Shapes._2D
{
    public class OrthoQuad
    {
        public RectangleF Area;

        public class Visualiser
        {
			OrthoQuad space;
            SandboxLib.Render._2D.SpriteRenderer spriteRenderer;

            Texture2D blankTex;

            public Color Tint = Color.White;

            public Visualiser(OrthoQuad space)
			{
				this.space = space;
                spriteRenderer = new SandboxLib.Render._2D.SpriteRenderer();

                // One white pixel, so the drawn colour comes from Tint alone.
                blankTex = new Texture2D(DI.Import<GraphicsDevice>(), 1, 1);
                blankTex.SetData(new[] { Color.White });
            }

            public void Update()
			{
				
			}

			public void Render()
			{
                spriteRenderer.DrawSection(SandboxLib.Render._2D.SpriteEffectState.Default, () =>
                {
                    // Reads Area at draw time, so changes to it show on the next Render.
                    spriteRenderer.Batch.Draw(blankTex, space.Area.ToRect(), Tint);
                });
            }
        }

        public OrthoQuad()
        {
            VisQuad = new Visualiser(this);
        }

        public Visualiser VisQuad { get; private set; }
    }
}
