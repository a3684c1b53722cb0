/*
 * One-pixel texture filled with white or a given colour, created on the graphics device obtained
 * from DI.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Foundations;

namespace SandboxLib.Textures
{
    public class BlankTexture : Texture2D
    {
        public BlankTexture() : base(DI.Import<GraphicsDevice>(), 1, 1)
        {
            this.SetData(new Color[] { Color.White });
        }

        public BlankTexture(Color brush) : base(DI.Import<GraphicsDevice>(), 1, 1)
        {
            SetData(new Color[] { brush });
        }
    }
}
