/*
 * Holds one mesh as vertex and 16-bit index lists taken from SortedCacheExtensions, and builds GPU
 * vertex and index buffers from the filled part of those lists. The constructor registers the mesh
 * with an owner. Binary serialization writes each vertex as a 68-byte record and the indices as a
 * ushort array; deserialization rebuilds the lists and then builds both buffers at once, using the
 * GraphicsDevice from DI. The transform methods edit vertices in place and can rebuild the vertex
 * buffer afterwards. Draw binds the buffers, applies material and texture overrides, then draws a
 * triangle list.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Utils;
using SandboxLib;
using SandboxLib.Animation;
using SandboxLib.Render;
using SandboxLib.MathSpace;
using SandboxLib.Foundations;
using SandboxLib.Shapes._2D;
using SandboxLib.Cache;

namespace Ode.Model
{
    [Serializable]
    public class ODEMesh : ISerializable, IGCFreeMember, IDisposable
    {
        /// <summary>
        /// Dispose calls FreeMember on this owner while the lists are still held.
        /// </summary>
        [XmlIgnore]
        public IGCFreeOwner Owner { get; set; }

        public string Name;
        /// <summary>
        /// Only the first FilledLength entries are valid; InternalArray can be longer.
        /// </summary>
        public OpenList<VertexPositionNormalTexColourAnim> vertices;
        public OpenList<ushort> indicies;

        /// <summary>
        /// Not serialized; the deserialization constructor rebuilds the GPU buffers from the lists.
        /// </summary>
        [NonSerialized]
        [XmlIgnore]
        public VertexBuffer vertexBuffer;
        /// <summary>
        /// When set, Draw binds it as a second vertex stream next to vertexBuffer.
        /// </summary>
        [NonSerialized]
        [XmlIgnore]
        public VertexBuffer BinormalTangentVertexBuffer;
        [NonSerialized]
        [XmlIgnore]
        public IndexBuffer indexBuffer;
        [NonSerialized]
        [XmlIgnore]
        public HelixToolkit.Wpf.Material material;
        /// <summary>
        /// Applied only when Draw gets a SkinnedEffectRenderer.
        /// </summary>
        [XmlIgnore]
        public BMaterial BMaterial;
        /// <summary>
        /// Replaces the renderer's texture for one Draw call, and the previous texture is put back
        /// afterwards.
        /// </summary>
        [XmlIgnore]
        public Texture2D optTextureReplacement;

        /// <summary>
        /// Leaves both lists null, so any method that loops over vertices needs them assigned
        /// first.
        /// </summary>
        public ODEMesh() { }

        /// <summary>
        /// Takes both lists from the cache with the requested capacities and adds this mesh to the
        /// owner.
        /// </summary>
        public ODEMesh(IGCFreeOwner owner, int vertexCount, int indexCount)
        {
            vertices = SortedCacheExtensions.GetOpenList<VertexPositionNormalTexColourAnim>(vertexCount, true);
            indicies = SortedCacheExtensions.GetOpenList<ushort>(indexCount, true);
            owner.AddMember(this);
        }

        /// <summary>
        /// create a vertex buffer, filling it with the mesh data
        /// </summary>
        public void SetVertexBuffer(GraphicsDevice device)
        {
            // The buffer is sized to FilledLength, and only that many vertices are copied, not the
            // whole internal array.
            vertexBuffer = new VertexBuffer(device, typeof(VertexPositionNormalTexColourAnim), vertices.FilledLength, BufferUsage.None);
            try
            {
                vertexBuffer.SetData<VertexPositionNormalTexColourAnim>(vertices.InternalArray, 0, vertices.FilledLength);
            }
            catch { }
        }

        public void SetIndexBuffer(GraphicsDevice device)
        {
            // An empty index list leaves indexBuffer null, so Draw uses DrawPrimitives on the raw
            // vertices.
            if (indicies == null || indicies.FilledLength == 0)
            {
                indexBuffer = null;
                return;
            }

            // Sixteen-bit indices can only address vertices 0 to 65535.
            indexBuffer = new IndexBuffer(device,
                IndexElementSize.SixteenBits, indicies.FilledLength, BufferUsage.None);
            try
            {
                indexBuffer.SetData<ushort>(indicies.InternalArray, 0, indicies.FilledLength);
            }
            catch (Exception) { }
        }


        public ODEMesh(SerializationInfo info, StreamingContext context)
        {
            byte[] bytes = (byte[])info.GetValue("vertices", typeof(object));
            var reader = new BinaryReader(new MemoryStream(bytes));
            // Each vertex takes 68 bytes, so a 680-byte blob gives 10 vertices; integer division
            // drops any trailing partial record.
            var count = bytes.Length / 68;
            vertices = new OpenList<VertexPositionNormalTexColourAnim>(count);
            VertexPositionNormalTexColourAnim v;
            for (int i = 0; i < count; i++)
            {
                v = new VertexPositionNormalTexColourAnim();
                v.Read(reader);
                vertices.Add(v);
            }

            //Old save format support
            try
            {
                // SerializationInfo.GetValue throws when the entry is missing, and the catch then
                // leaves indicies null, so no index buffer is built.
                var indicies = info.GetValue("indicies", typeof(object));
                if (indicies != null)
                {
                    this.indicies = new OpenList<UInt16>((UInt16[])indicies);
                }
            }
            catch { }

            // Buffers are built during deserialization, so a GraphicsDevice must already be
            // registered in DI.
            var device = DI.Import<GraphicsDevice>();
            SetVertexBuffer(device);
            SetIndexBuffer(device);
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            int count = vertices == null ? 0 : vertices.FilledLength;
            // The 68 bytes per record must match what Read consumes in the deserialization
            // constructor.
            byte[] bytes = new byte[68 * count];
            BinaryWriter writer = new BinaryWriter(new MemoryStream(bytes));
            if (vertices != null)
                foreach (var v in vertices)
                    v.Write(writer);
            info.AddValue("vertices", bytes);

            // A null entry is written for empty indices so the reader sees null and skips the
            // index list.
            if (indicies == null || indicies.FilledLength == 0)
                info.AddValue("indicies", null);
            else
                info.AddValue("indicies", this.indicies.InternalArray.Take(this.indicies.FilledLength).ToArray());

        }

        public void TransformAllPoints(IMatrix transform, bool setBuffer = true)
        {
            // Only positions are transformed; normals and other vertex data stay as they are.
            Matrix trans = transform.Value;
            for (int i = 0; i < vertices.FilledLength; i++)
            {
                var v = vertices[i];
                v.Position = Vector3.Transform(v.Position, trans);
                vertices[i] = v;
            }
            // Passing setBuffer false lets a caller run several transforms and upload once.
            if (setBuffer) SetVertexBuffer(DI.Import<GraphicsDevice>());
        }

        public void TransformAllTexCoords(Matrix transform, bool setBuffer = true)
        {
            for (int i = 0; i < vertices.FilledLength; i++)
            {
                var v = vertices[i];
                // Texture coordinates get the full matrix, so translation applies as well.
                v.TexCoords = Vector2.Transform(v.TexCoords, transform);
                vertices[i] = v;
            }
            if (setBuffer) SetVertexBuffer(DI.Import<GraphicsDevice>());
        }

        public BoundingBox CalculateBoundingBox()
        {
            // With no vertices, min stays at MaxValue and max at MinValue, giving an inverted box.
            Vector3 min = new Vector3(float.MaxValue);
            Vector3 max = new Vector3(float.MinValue);
            foreach (var v in vertices)
            {
                Vector3 vert = v.Position;
                min = Vector3.Min(min, vert);
                max = Vector3.Max(max, vert);
            }
            return new BoundingBox(min, max);
        }

        public RectangleF GetTexCoordsBounds()
        {
            Vector2 min = new Vector2(float.MaxValue);
            Vector2 max = new Vector2(float.MinValue);
            foreach (var v in vertices)
            {
                min = Vector2.Min(min, v.TexCoords);
                max = Vector2.Max(max, v.TexCoords);
            }
            // For U values from 0.25 to 0.75, X is 0.25 and Width is 0.5.
            return new RectangleF(min.X, min.Y, max.X - min.X, max.Y - min.Y);
        }

        /// <summary>
        /// casts this mesh as a new ODEModel and returns an instance of it
        /// </summary>
        public ODEModelInstance ToModel()
        {
            // Wraps this mesh in a fresh ODEModel and creates an instance of it at the identity
            // world matrix.
            return (ODEModelInstance)(new ODEModel() { Meshes = { this } }.GetInstance(WorldMatrix.Identity, null));
        }

        public void Draw(IMessageRenderer renderer)
        {
            if (vertexBuffer != null)
            {
                // Vertex data goes on stream 0 and binormal/tangent data on stream 1.
                if (BinormalTangentVertexBuffer != null)
                    renderer.Device.SetVertexBuffers(
                        new VertexBufferBinding(vertexBuffer),
                        new VertexBufferBinding(BinormalTangentVertexBuffer)
                        );
                else
                {
                    renderer.Device.SetVertexBuffer(vertexBuffer);
                }

                //changes to apply to the renderer
                if (BMaterial != null && renderer is SandboxLib.Renderers.Renderers.Autogen.SkinnedEffectRenderer)
                {
                    var ef = (renderer as SandboxLib.Renderers.Renderers.Autogen.SkinnedEffectRenderer).SkinnedEffect;
                    ef.DiffuseColor = BMaterial.DiffuseTint.ToVector3();
                    // Alpha comes from the tint byte, so A = 128 gives about 0.502.
                    ef.Alpha = BMaterial.DiffuseTint.A / 255f;
                    ef.SpecularColor = BMaterial.Specular.ToVector3();
                    ef.SpecularPower = BMaterial.SpecularIntensity;
                    ef.EmissiveColor = BMaterial.Emissive.ToVector3();
                }

                // Stays null unless a replacement texture is set; the restore step at the end of
                // Draw checks the same condition.
                Texture2D textureBackup = null;
                if (optTextureReplacement != null)
                {
                    textureBackup = ((IEffectGlobalType)renderer).ShaderGlobal_Texture;
                    ((IEffectGlobalType)renderer).ShaderGlobal_Texture = optTextureReplacement;
                }

                // Without indices, every three consecutive vertices form one triangle; 10 vertices
                // draw 3 triangles and the last vertex is ignored.
                if (indexBuffer == null)
                {
                    if (vertices.FilledLength > 0)
                    {
                        renderer.EachShaderPassApply(() =>
                        {
                            renderer.Device.DrawPrimitives(PrimitiveType.TriangleList, 0, vertices.FilledLength / 3);
                        });
                    }
                }
                else if (!indexBuffer.IsDisposed && indicies != null && indicies.FilledLength > 0)
                {
                    renderer.Device.Indices = indexBuffer;
                    // Passes are applied here by hand rather than through EachShaderPassApply,
                    // drawing once after each pass is applied.
                    var effect = renderer.GetShaderEffectToDrawWith();
                    for (int i = 0; i < effect.CurrentTechnique.Passes.Count; i++)
                    {
                        effect.CurrentTechnique.Passes[i].Apply();

                        renderer.Device.DrawIndexedPrimitives(
                            PrimitiveType.TriangleList, 0, 0, indicies.FilledLength / 3);
                    }
                }

                // Puts back the texture saved before drawing, even when that saved value is null.
                if (optTextureReplacement != null)
                {
                    ((IEffectGlobalType)renderer).ShaderGlobal_Texture = textureBackup;
                }
            }
        }

        public static int NewFbxId()
        {
            // Gives an int from 0 up to 99,999,999.
            return (int)(Atom.RNG.NextDouble() * 100000000);
        }

        /// <summary>
        /// Only drops the buffer references; it does not dispose them.
        /// </summary>
        public void Clear()
        {
            vertexBuffer = null;
            indexBuffer = null;
            BinormalTangentVertexBuffer = null;
        }

        /// <summary>
        /// Returns both lists through SortedFree and nulls them, so a second call does nothing.
        /// </summary>
        public void Free()
        {
            vertices?.SortedFree();
            indicies?.SortedFree();

            vertices = null;
            indicies = null;
        }

        public void Dispose()
        {
            // After Free the lists are null, so the owner is not called again.
            if (vertices != null || indicies != null)
            {
                Owner?.FreeMember(this);
            }
            vertexBuffer?.Dispose();
            indexBuffer?.Dispose();
            BinormalTangentVertexBuffer?.Dispose();
            // Clears the references to the buffers disposed above.
            Clear();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer runs the same Dispose path, including the owner callback.
        /// </summary>
        ~ODEMesh()
        {
            Dispose();
        }
    }

}
