/*
 * Builds a square height-field mesh from a noise texture and draws it with a sand texture. Load
 * reads the image's red channel as height, makes a grid of vertices and two triangles per grid
 * cell, sums face normals onto vertices and normalizes them, then uploads vertex and index buffers
 * and sets a centred, scaled World matrix. Render draws nothing until Load has created the
 * buffers.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Foundations;
using SandboxLib.GameMath;
using SandboxLib.Render;
using System;

namespace SandboxLib.Landscape
{
     public class Terrain
    {
        readonly GraphicsDevice device;

        VertexPositionNormalTexture[] vertices;
        int[] indices;
        VertexBuffer vb;
        IndexBuffer ib;
        Texture2D sand;
        BasicEffect effe;

        int width, height;
        /// <summary>
        /// Spacing between neighbouring grid vertices in world units.
        /// </summary>
        int quad_size;

        public Vector3 Position;
        public Matrix World;

        public Terrain(GraphicsDevice depDevice = null)
        {
            device = depDevice ?? DI.Import<GraphicsDevice>();
        }

        public void Load(ContentManager content)
        {
            Texture2D terrain = content.Load<Texture2D>("other/Seabed/perlinNoise");
            sand = content.Load<Texture2D>("other/Seabed/sand");

            Color[] terrainPixels = new Color[terrain.Width * terrain.Height];
            terrain.GetData(terrainPixels);

            width = terrain.Width;
            height = terrain.Height;

            // Caps the grid at 21 by 21 vertices, so larger textures use only their top-left
            // corner.
            if (width > 21)
                width = 21;
            if (height > 21)
                height = 21;

            int sc = 50;
            quad_size = sc;
            int max_alt = 300;

            vertices = new VertexPositionNormalTexture[width * height];
            for (int z = 0; z < height; z++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Rows are read with the texture's full width as stride, since width may have
                    // been capped. Red 255 gives height 300 and red 51 gives 60.
                    float h = terrainPixels[z * terrain.Width + x].R / 255.0f * max_alt;

                    // The grid lies in the X and Y plane, with height along Z.
                    Vector3 position = new Vector3(x * sc, z * sc, h);

                    // Texture coordinates grow with world position, so the sand image repeats
                    // across the terrain.
                    float tu = position.X * 8 / sand.Width;
                    float tv = position.Y * 8 / sand.Height;

                    vertices[z * width + x] = new VertexPositionNormalTexture(position, Vector3.Zero, new Vector2(tu, tv));
                }
            }
            // Six indices per cell: a 21 by 21 grid has 20 by 20 cells, so 2400 indices.
            indices = new int[(width - 1) * (height - 1) * 6];
            int counter = 0;
            for (int z = 0; z < height - 1; z++)
            {
                for (int x = 0; x < width - 1; x++)
                {
                    int lowerLeft = z * width + x;
                    int lowerRight = z * width + x + 1;
                    int topLeft = (z + 1) * width + x;
                    int topRight = (z + 1) * width + x + 1;


                    indices[counter++] = topRight;
                    indices[counter++] = lowerLeft;
                    indices[counter++] = lowerRight;
                    indices[counter++] = topRight;
                    indices[counter++] = topLeft;
                    indices[counter++] = lowerLeft;
                }
            }
            ib = new IndexBuffer(device, IndexElementSize.ThirtyTwoBits, indices.Length, BufferUsage.WriteOnly);
            ib.SetData(indices);
            // Each triangle's cross product is added to its three vertices; its length scales with
            // the triangle's area, so larger faces weigh more in the shared normal.
            for (int i = 0; i < indices.Length / 3; i++)
            {
                int index1 = indices[i * 3];
                int index2 = indices[i * 3 + 1];
                int index3 = indices[i * 3 + 2];

                Vector3 side1 = vertices[index1].Position - vertices[index3].Position;
                Vector3 side2 = vertices[index1].Position - vertices[index2].Position;
                Vector3 normal = Vector3.Cross(side1, side2);

                vertices[index1].Normal += normal;
                vertices[index2].Normal += normal;
                vertices[index3].Normal += normal;

                VertexPositionNormalTexture temp = vertices[index1];
                temp.Normal += normal;
                vertices[index1] = temp;

                temp = vertices[index2];
                temp.Normal += normal;
                vertices[index2] = temp;

                temp = vertices[index3];
                temp.Normal += normal;
                vertices[index3] = temp;
            }
            // Turns the summed vectors into unit normals for lighting.
            for (int i = 0; i < vertices.Length; i++)
            {
                VertexPositionNormalTexture temp = vertices[i];
                temp.Normal.Normalize();
                vertices[i] = temp;
            }

            vb = new VertexBuffer(device, typeof(VertexPositionNormalTexture),
                                     vertices.Length, BufferUsage.WriteOnly);
            vb.SetData(vertices);

            // Shifts the grid so its centre sits at the origin: 21 vertices times 50 gives 1050,
            // so X and Y move by -525.
            Position = new Vector3(width * quad_size / -2, height * quad_size / -2, 100);
            // Translation comes before the scale, so the centred grid is then stretched five times
            // in X and Y while Z is left as is.
            World = Matrix.CreateTranslation(Position) * Matrix.CreateScale(5, 5, 1);
        }

        public void Render(IMessageRenderer renderer)
        {
            // Nothing is drawn before Load has created the vertex buffer.
            if(vb == null)
            {
                return;
            }

            // Buffers are bound before the state block, and the draw call below reads them from
            // the device.
            device.SetVertexBuffer(vb);
            device.Indices = ib;

            renderer.WithStates(BlendState.Opaque, DepthStencilState.Default, RasterizerState.CullCounterClockwise,
                () =>
                {
                    renderer.Set_ShaderGlobal_World(ref World);

                    renderer.SetShaderVariant(ShaderVariants.Vertex_Normal | ShaderVariants.Vertex_TexCoords | ShaderVariants.Colour_FromTexture);

                    renderer.ShaderGlobal_Texture = sand;

                    renderer.EachShaderPassApply(() =>
                {
                    // Draws one primitive per three indices, covering every cell.
                    device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, indices.Length / 3);
                });
                });
        }
    }
}
