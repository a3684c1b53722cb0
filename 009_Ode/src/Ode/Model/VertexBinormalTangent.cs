/*
 * A per-vertex binormal and tangent pair for a vertex buffer. The declaration puts the binormal at
 * byte 0 and the tangent at byte 12, and the binary read and write use that same order.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib;

namespace Ode.Model
{
    [Serializable]
    public struct VertexBinormalTangent : IVertexType
    {
        public Vector3 Binormal;
        public Vector3 Tangent;

        public VertexBinormalTangent(Vector3 Binormal, Vector3 Tangent)
        {
            this.Binormal = Binormal;
            this.Tangent = Tangent;
        }

        [NonSerialized]
        public static VertexDeclaration Declaration = new VertexDeclaration
        (
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Binormal, 0),
            new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Tangent, 0)
        );

        public VertexDeclaration VertexDeclaration
        {
            get
            {
                return Declaration;
            }
        }

        /// <summary>
        /// Two Vector3 values of 12 bytes each, matching the tangent's offset of 12 plus its 12
        /// bytes.
        /// </summary>
        public const int SizeInBytes = 24;

        public void Write(BinaryWriter writer)
        {
            writer.Write(Binormal);
            writer.Write(Tangent);
        }

        /// <summary>
        /// Must read fields in the exact order Write emits them.
        /// </summary>
        public void Read(BinaryReader reader)
        {
            Binormal = reader.ReadVector3();
            Tangent = reader.ReadVector3();
        }
    }
}
