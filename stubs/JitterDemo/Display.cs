// Stand-in for JitterDemo.Display, the Jitter physics demo's overlay that the 3D view host uses for
// its fonts. The fonts are whatever the host sets; loading, updating and drawing the overlay do
// nothing.
using Microsoft.Xna.Framework.Graphics;

namespace JitterDemo
{
    public class Display
    {
        public static SpriteFont font1;
        public static SpriteFont font2;

        public void LoadContent()
        {
        }

        public void Update()
        {
        }

        public void Draw()
        {
        }
    }
}
