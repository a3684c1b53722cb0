/*
 * Draws a tree node's rectangle as a tinted solid block, offset by its parent's position. Render
 * stores the offset that ActualRenderArea adds to the node's Area, then draws the stretched white
 * pixel inside a sprite section.
 */
using SandboxLib.Shapes._2D;

namespace SandboxLib.Structures
{
    public class TreeNodeVis
    {
        TreeNode space;

        /// <summary>
        /// Example: an Area at (10, 20) with a parent offset of (100, 0) renders at (110, 20),
        /// keeping its size.
        /// </summary>
        public RectangleF ActualRenderArea { get => new RectangleF(space.Area.X + parentOffset.X, space.Area.Y + parentOffset.Y, space.Area.Width, space.Area.Height); }

        SandboxLib.Render._2D.SpriteRenderer spriteRenderer = new SandboxLib.Render._2D.SpriteRenderer();
        Microsoft.Xna.Framework.Graphics.Texture2D blankTex;
        public Microsoft.Xna.Framework.Color tint = Microsoft.Xna.Framework.Color.White;

        Microsoft.Xna.Framework.Vector2 parentOffset;

        public TreeNodeVis(TreeNode space)
        {
            this.space = space;
        }

        public void Update()
        {
        }
        public void Render(Microsoft.Xna.Framework.Vector2 parentOffset)
        {
            // Stored before drawing because ActualRenderArea reads this field.
            this.parentOffset = parentOffset;

            spriteRenderer.DrawSection(SandboxLib.Render._2D.SpriteEffectState.Default, () =>
            {
                // blankTex is the renderer's white pixel, stretched and tinted.
                blankTex = spriteRenderer.BlankTexture;
                spriteRenderer.Batch.Draw(blankTex, ActualRenderArea.ToRect(), tint);
            });
        }
    }
}
