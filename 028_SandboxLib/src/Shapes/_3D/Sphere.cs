/*
 * Draws the model loaded from the content path Models/sphere. The constructor wraps it in a
 * StaticModelResource, and Render walks every part of every mesh: it binds the part's vertex and
 * index buffers on that part's own device, then draws inside each shader pass.
 */
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Render;
using SandboxLib.Resources;

namespace SandboxLib.Shapes._3D
{
    /// <summary>
    /// A unit sphere model from the content, drawn with the renderer's current world and shader.
    /// </summary>
    public class Sphere
    {
        public const string ContentPath = "Models/sphere";

        public StaticModelResource Resource { get; }

        public Sphere()
        {
            Resource = new StaticModelResource(ContentPath);
        }

        public void Render(IMessageRenderer renderer)
        {
            foreach (var mesh in Resource.Model.Meshes)
            {
                foreach (var part in mesh.MeshParts)
                {
                    var device = part.VertexBuffer.GraphicsDevice;
                    device.SetVertexBuffer(part.VertexBuffer);
                    device.Indices = part.IndexBuffer;
                    // Each index is offset by VertexOffset. PrimitiveCount triangles are read
                    // starting at StartIndex.
                    renderer.EachShaderPassApply(() => device.DrawIndexedPrimitives(PrimitiveType.TriangleList, part.VertexOffset, part.StartIndex, part.PrimitiveCount));
                }
            }
        }
    }
}
