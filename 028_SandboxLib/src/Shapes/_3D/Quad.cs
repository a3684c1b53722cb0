/*
 * Builds a one-by-one square centred on the origin in the z = 0 plane as six vertices in a GPU
 * vertex buffer, and draws it with a caller-set world matrix and diffuse texture. The constructor
 * fills a temporary list with two triangles, copies it into the buffer and then releases the list.
 * Render pushes the matrix, shader variant and texture to the renderer and issues one draw per
 * effect pass. The instance owns the buffer, and Dispose releases it.
 */
using SandboxLib;
using SandboxLib.Utils;
using SandboxLib.Foundations;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Render;
using System;
using SandboxLib.Shapes._2D;
using SandboxLib.Cache;

namespace SandboxLib.Shapes._3D  {
    /// <summary>
    /// A unit quad with normals and texture coordinates
    /// </summary>
    public class Quad : IDisposable {
        /// <summary>
        /// GPU copy of the six vertices; it is created once in the constructor and released in
        /// Dispose.
        /// </summary>
        public VertexBuffer buffer;
        /// <summary>
        /// Read on each Render call, so changing it moves the quad without rebuilding the buffer.
        /// </summary>
        public Matrix World;
        public Texture2D DiffuseTexture;

        /// <summary>
        /// Missing texture coordinates default to (0,0) and (1,1), so the whole texture spans the
        /// quad.
        /// </summary>
        public Quad (GraphicsDevice depDevice = null, Vector2? minTexCoord = null, Vector2? maxTexCoord = null) : this (depDevice, minTexCoord ?? Vector2.Zero, maxTexCoord ?? Vector2.One) { }

        public Quad (GraphicsDevice depDevice, Vector2 minTexCoord, Vector2 maxTexCoord) {
            // When no device is passed, one is taken from DI.
            GraphicsDevice device = depDevice ?? DI.Import<GraphicsDevice> ();

            // Half the side length, so the rectangle runs from -0.5 to 0.5 on both axes.
            float offset = 0.5f;
            RectangleF rectangle = new RectangleF (-offset, -offset, offset * 2, offset * 2);
            using (GCFreeOwner owner = new GCFreeOwner ()) {
                // Capacity 6 matches the vertex count given to the buffer below.
                OpenList<VertexPositionNormalTexture> vertices = OpenList<VertexPositionNormalTexture>.Create (owner, 6, true);

                // The first triangle uses the corners (X,Y), (X,Bottom) and (Right,Bottom).
                // minTexCoord maps to the X/Y edges and maxTexCoord to the Right/Bottom edges.
                vertices.Add (new VertexPositionNormalTexture () {
                    Position = new Vector3 (rectangle.X, rectangle.Y, 0),
                    TextureCoordinate = new Vector2 (minTexCoord.X, minTexCoord.Y),
                    Normal = Vector3.Forward,
                });
 
                vertices.Add (new VertexPositionNormalTexture () {
                    Position = new Vector3 (rectangle.X, rectangle.Bottom, 0),
                    TextureCoordinate = new Vector2 (minTexCoord.X, maxTexCoord.Y),
                    Normal = Vector3.Forward,
                });
                
                vertices.Add (new VertexPositionNormalTexture () {
                    Position = new Vector3 (rectangle.Right, rectangle.Bottom, 0),
                    TextureCoordinate = new Vector2(maxTexCoord.X, maxTexCoord.Y),
                    Normal = Vector3.Forward,
                });
                
                // The second triangle repeats two corners of the first and adds (Right,Y). There
                // is no index buffer, so shared corners are stored twice.
                vertices.Add (new VertexPositionNormalTexture () {
                    Position = new Vector3 (rectangle.X, rectangle.Y, 0),
                    TextureCoordinate = new Vector2 (minTexCoord.X, minTexCoord.Y),
                    Normal = Vector3.Forward,
                });

                vertices.Add (new VertexPositionNormalTexture () {
                    Position = new Vector3 (rectangle.Right, rectangle.Bottom, 0),
                    TextureCoordinate = new Vector2 (maxTexCoord.X, maxTexCoord.Y),
                    Normal = Vector3.Forward,
                });

                vertices.Add (new VertexPositionNormalTexture () {
                    Position = new Vector3 (rectangle.Right, rectangle.Y, 0),
                    TextureCoordinate = new Vector2 (maxTexCoord.X, minTexCoord.Y),
                    Normal = Vector3.Forward,
                });
                buffer = new VertexBuffer (device, typeof (VertexPositionNormalTexture), 6, BufferUsage.None);
                // The data is copied into the buffer before the using block disposes the owner of
                // the temporary list.
                buffer.SetData (vertices.InternalArray, 0, 6);
            }
        }

        public void Render (IMessageRenderer r) {
            r.Set_ShaderGlobal_World (ref World);
            // These flags match the vertex format: normal, texture coordinates, and colour taken
            // from the texture.
            r.SetShaderVariant(ShaderVariants.Vertex_Normal | ShaderVariants.Vertex_TexCoords| ShaderVariants.Colour_FromTexture);
            r.ShaderGlobal_Texture = DiffuseTexture;
            r.Device.SetVertexBuffer (buffer);

            Effect eff = r.GetShaderEffectToDrawWith ();
            for (int p = 0; p < eff.CurrentTechnique.Passes.Count; p++) {
                eff.CurrentTechnique.Passes[p].Apply ();
                // Draws two triangles starting at vertex 0, which covers all six vertices, once
                // per pass.
                r.Device.DrawPrimitives (PrimitiveType.TriangleList, 0, 2);
            }
        }

        public void Dispose () {
            buffer.Dispose ();
            // Stops the finalizer from running after an explicit Dispose.
            GC.SuppressFinalize (this);
        }

        ~Quad () {
            Dispose ();
        }
    }
}
