/*
 * Defines two vertex layouts: position, normal and colour, and the same plus blend indices and
 * weights for skinning. Each one's static VertexDeclaration gives byte offsets that follow its
 * field order.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using SandboxLib.Utils;

namespace Ode.Model
{
	[Serializable]
    public struct VertexPositionNormalColor : IVertexType
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Color Color;

        public VertexPositionNormalColor(Vector3 position, Vector3 normal, Color color)
        {
            Position = position;
            Normal = normal;
            Color = color;
        }

        /// <summary>
        /// Offsets: position at 0, normal at 12, colour at 24, giving a 28-byte vertex.
        /// </summary>
        public VertexDeclaration VertexDeclaration { get { return Declaration; } }
        //sizeof(float) * 3 + sizeof(float)*3 + sizeof(byte)*4
        [NonSerialized]
        public static VertexDeclaration Declaration = new VertexDeclaration(
            new VertexElement(      0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
            new VertexElement(sizeof(float) * 3, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
            new VertexElement(sizeof(float) * 6, VertexElementFormat.Color, VertexElementUsage.Color, 0)
        );
    }

	[Serializable]
    public struct VertexPositionNormalColorAnim : IVertexType
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Color Color;
        public IntVector4 BlendIndices;
        public Vector4 BlendWeight;

        public VertexPositionNormalColorAnim(Vector3 position, Vector3 normal, Color color, 
            IntVector4 blendIndices, Vector4 blendWeight)
        {
            Position = position;
            Normal = normal;
            Color = color;
            BlendIndices = blendIndices;
            BlendWeight = blendWeight;
        }

        public VertexDeclaration VertexDeclaration { get { return Declaration; } }

        /// <summary>
        /// Offsets: position 0, normal 12, colour 24, blend indices 28 and blend weights 44, so
        /// both blend fields are read as four-component vectors.
        /// </summary>
        [NonSerialized]
        public static VertexDeclaration Declaration = new VertexDeclaration(
            new VertexElement(      0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
            new VertexElement(sizeof(float) * 3, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
            new VertexElement(sizeof(float) * 6, VertexElementFormat.Color, VertexElementUsage.Color, 0),
            new VertexElement(sizeof(float) * 7, VertexElementFormat.Vector4, VertexElementUsage.BlendIndices, 0),
            new VertexElement(sizeof(float) * 11, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 0)
        );
    }
}
