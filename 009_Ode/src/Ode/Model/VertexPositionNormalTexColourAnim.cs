/*
 * A skinned-mesh vertex holding position, normal, texture coordinates, four bone indices and four
 * blend weights. A fixed byte layout describes it to the graphics device, and
 * BinaryWriter/BinaryReader extensions serialize it field by field in the same order. Create
 * builds one from all five values, and the setters change a single field.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib;
using SandboxLib.Utils;

namespace Ode.Model
{
    [Serializable]
    public struct VertexPositionNormalTexColourAnim : IVertexType
    {
        public static VertexPositionNormalTexColourAnim Create(Vector3 position, Vector3 normal, Vector2 texCoords, IntVector4 blendIndices, Vector4 blendWeight)
        {
            return new VertexPositionNormalTexColourAnim
            {
                Position = position,
                Normal = normal,
                TexCoords = texCoords,
                BlendIndices = blendIndices,
                BlendWeight = blendWeight
            };
        }

        public Vector3 Position;
        public Vector3 Normal;
        public Vector2 TexCoords;
        public IntVector4 BlendIndices;
        public Vector4 BlendWeight;

        /// <summary>
        /// Each offset is the running sum of the sizes before it: 12 after Position, 24 after
        /// Normal, 32 after the 8-byte TexCoords, and 48 after the blend indices. The blend indices
        /// are declared in Vector4 format, which takes 16 bytes.
        /// </summary>
        [NonSerialized]
        public static VertexDeclaration Declaration = new VertexDeclaration
        (
                new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
                new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
                new VertexElement(24, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
                new VertexElement(32, VertexElementFormat.Vector4, VertexElementUsage.BlendIndices, 0),
                new VertexElement(48, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 0)
        );


        public VertexDeclaration VertexDeclaration
        {
            get
            {
                return Declaration;
            }
        }

        /// <summary>
        /// 64 bytes is the sum 12 + 12 + 8 + 16 + 16, with BlendIndices taking 16 bytes; keep
        /// this value in step with the declaration's total stride.
        /// </summary>
        public const int SizeInBytes = 64;

        public void Write(BinaryWriter writer)
        {
            writer.Write(Position);
            writer.Write(Normal);
            writer.Write(TexCoords);
            writer.Write(BlendIndices);
            writer.Write(BlendWeight);
        }

        /// <summary>
        /// Mirrors Write's field order. Reading in any other order would pull every later field
        /// from the wrong bytes.
        /// </summary>
        public void Read(BinaryReader reader)
        {
            Position = reader.ReadVector3();
            Normal = reader.ReadVector3();
            TexCoords = reader.ReadVector2();
            BlendIndices = reader.ReadIntVector4();
            BlendWeight = reader.ReadVector4();
        }

        /// <summary>
        /// This is a struct, so calling a setter on a copy leaves the original unchanged. Calling
        /// it directly on an array element changes that element in place.
        /// </summary>
        public void SetNormal(Vector3 normal)
        {
            Normal = normal;
        }

        public void SetTexCoords(Vector2 texCoords)
        {
            TexCoords = texCoords;
        }
    }
}
