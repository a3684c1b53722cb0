/*
 * Per-light record stored in the CPU array and also read as per-instance vertex data. Its vertex
 * declaration exposes the four fields as texture coordinates 0 to 3.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib;

namespace SandboxLib.Renderers.Renderers.Manual
{
    public struct PointLightInstance
    {
        public Vector4 Diffuse;
        public Vector3 Position;
        public float Radius;
        public float Intensity;

        /// <summary>
        /// Offsets follow field order: the Vector4 at 0 takes 16 bytes, the Vector3 at 16 takes 12,
        /// and the two floats sit at 28 and 32, ending at 36.
        /// </summary>
        public static VertexDeclaration Declaration = new VertexDeclaration(
            new VertexElement(0, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 0),
            new VertexElement(16, VertexElementFormat.Vector3, VertexElementUsage.TextureCoordinate, 1),
            new VertexElement(28, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 2),
            new VertexElement(32, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 3)
            );

        /// <summary>
        /// Must equal the struct layout and the declaration's total size, since it serves both as
        /// the vertex stride and as the multiplier for byte offsets.
        /// </summary>
        public static int SizeInBytes = 36;
    }
}
