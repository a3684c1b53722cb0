/*
 * Builds a vertex-coloured cube once and redraws it around the camera each frame. The constructor
 * reaches the graphics device through the content manager's services and fills a 36-vertex
 * triangle list; Draw sets the effect's matrices and draws those 12 triangles in each pass.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace CodeModel.Editor.Desktop.Controls
{
    /// <summary>
    /// The sky around the view: a cube centred on the camera, light blue above the horizon and
    /// grey below, drawn behind everything. Its sky images are not in the repo, so it is plain.
    /// </summary>
    public class Skybox
    {
        readonly BasicEffect effect;
        readonly VertexPositionColor[] triangles;

        public Skybox(ContentManager content)
        {
            var device = ((IGraphicsDeviceService)content.ServiceProvider.GetService(typeof(IGraphicsDeviceService))).GraphicsDevice;
            effect = new BasicEffect(device) { VertexColorEnabled = true };

            var corners = new Vector3[8];
            for (var i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign of X, Y and Z, e.g. i = 5 gives (1, -1, 1).
                corners[i] = new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);
            }
            var faces = new[] { 0, 1, 3, 2, 4, 6, 7, 5, 0, 4, 5, 1, 2, 3, 7, 6, 0, 2, 6, 4, 1, 5, 7, 3 };
            triangles = new VertexPositionColor[36];
            for (var f = 0; f < 6; f++)
            {
                var quad = new[] { 0, 1, 2, 0, 2, 3 };
                for (var k = 0; k < 6; k++)
                {
                    var corner = corners[faces[f * 4 + quad[k]]];
                    // Colour is set per vertex, so each side face blends from grey at its lower
                    // edge to blue at its upper edge.
                    triangles[f * 6 + k] = new VertexPositionColor(corner, corner.Y > 0 ? Color.LightSkyBlue : Color.DimGray);
                }
            }
        }

        public void Draw(Matrix view, Matrix projection, Vector3 cameraPosition)
        {
            // Centring the scaled cube on the camera keeps the camera inside it wherever the
            // camera moves.
            effect.World = Matrix.CreateScale(100) * Matrix.CreateTranslation(cameraPosition);
            effect.View = view;
            effect.Projection = projection;
            foreach (var pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                effect.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, triangles, 0, 12);
            }
        }
    }
}
