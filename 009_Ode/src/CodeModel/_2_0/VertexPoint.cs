/*
 * A pooled mesh vertex holding a position, optional texture coordinates, a normal and up to four
 * bone influences with blend weights. Instances are obtained through Create, which reuses pooled
 * objects and registers newly built ones with their owner, and are handed back with Free. The skin
 * transform is the weight-scaled sum of the bound bones' original world matrices, and the inverse
 * transform is derived from it. Clone, CopyBoneInfoFrom and Avg build vertices from existing ones;
 * they differ in whether the bone array is shared, copied or remapped.
 */
using Sandbox.Visualisation;
using CodeModel.Blockly.Models;
using Ode.Model;
using SandboxLib;
using SandboxLib.Cache;
using SandboxLib.MathSpace;
using SandboxLib.Utilities;
using SandboxLib.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace CodeModel._2_0
{
    public class VertexPoint : IGCFreeMember
    {
        public IVector3 Position;
        public Vector2? TexCoords;
        public ODEBone[] Bones = null;
        /// <summary>
        /// Slots whose bone is null, or all slots when Bones is null, stay 0. A non-null Bones
        /// array must hold at least four entries.
        /// </summary>
        public IntVector4 BlendIndicies
        {
            get
            {
                IntVector4 _out = IntVector4.Zero;
                if (Bones != null)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        if (Bones[i] != null)
                        {
                            
                            _out[i] = Bones[i].FlattenIndex;
                        }
                    }
                }
                return _out;
            }
        }
        public Vector3 Normal = Vector3.Forward;        
        
        public Vector4 BlendWeights = new Vector4(1f, 0f, 0f, 0f);

        static GCFreeMemberPool<VertexPoint> Pool = new GCFreeMemberPool<VertexPoint>(300000);

        /// <summary>
        /// Private, so new instances only come from Create.
        /// </summary>
        VertexPoint()
        {
                    
        }

        public VertexPoint Clone(IGCFreeOwner owner, CloneGraph<ODEBone> boneCloner = null)
        {
            var _out = Create(owner, Position, TexCoords);
            _out.Normal = Normal;
            // Without a cloner, the clone shares the same Bones array instance. With one, each
            // non-null bone is mapped through GetOrCreateClone, and null slots stay null.
            _out.Bones = Bones == null ? null : (boneCloner == null ? Bones : Bones.Select(b => (b == null ? null : boneCloner.GetOrCreateClone(b))).ToArray());      
            _out.BlendWeights = BlendWeights;
            return _out;
        }

        public BoneWorldMatrix GetSkinTransform()
        {
            BoneWorldMatrix _out;
            GetSkinTransform(out _out);
            return _out;
        }
        public void GetSkinTransform(out BoneWorldMatrix skinTransform)
        {
            Matrix xMat;
            if (Bones == null)
            {
                xMat = Matrix.Identity;
            }
            else
            {
                // A default Matrix is all zeros, so only the weighted bones add to it. With
                // weights (0.5, 0.5, 0, 0), the result is half of each bone's matrix. Weights on
                // null slots drop out and are not renormalised.
                xMat = new Matrix();
                for (int i = 0; i < 4; i++)
                {
                    if (Bones[i] != null)
                    {
                        xMat += Bones[i].OriginalWorld.TransformMat * BlendWeights.ToNumerics()[i];
                    }
                }
            }
            skinTransform = new BoneWorldMatrix(xMat);
        }

        public InverseBoneWorldMatrix GetInverseSkinTransform()
        {
            InverseBoneWorldMatrix _out;
            GetInverseSkinTransform(out _out);
            return _out;
        }
        public void GetInverseSkinTransform(out InverseBoneWorldMatrix invSkinTransform)
        {
            // With no bones, inversion is skipped and the identity is used directly.
            if (Bones == null)
            {
                invSkinTransform = InverseBoneWorldMatrix.Identity;
            }
            else
            {
                BoneWorldMatrix skinTransform;
                GetSkinTransform(out skinTransform);
                invSkinTransform = skinTransform.ToInverse();
            }
        }

        public void Vis_TexCoords(MethodVisualisationPoint vis)
        {
            // Requires TexCoords to have a value; the label is drawn 5 units above the position.
            TextVis.Draw(string.Format("X{0:0.00} Y{1:0.00}", TexCoords.Value.X, TexCoords.Value.Y), Position.Value + Vector3.Up * 5f, 10f);
        }

        public void ClearBones()
        {
            if (Bones == null)
            {
                // Allocates four empty slots when none exist. Weights are zeroed in both branches,
                // so the vertex has no influence until new weights are set.
                Bones = new ODEBone[4];
            }
            else
            {
                for (int i = 0; i < Bones.Length; i++)
                {
                    Bones[i] = null;
                }
            }
            BlendWeights = Vector4.Zero;
        }

        public bool BonesIsEmpty()
        {
            if (Bones != null)
            {
                // A root bone at flatten index 0 counts as no binding.
                return Bones.All(b => b == null || (b.Name == "ROOT_BONE" && b.FlattenIndex == 0));
            }
            return true;
        }

        public void CopyBoneInfoFrom(VertexPoint point2)
        {
            // ToArray copies the array, but the bone objects themselves remain shared.
            Bones = point2.Bones == null ? null : point2.Bones.ToArray();
            BlendWeights = point2.BlendWeights;
        }

        public static VertexPoint Avg(IEnumerable<BLoop> points)
        {
            
            // First throws on an empty sequence. The accumulators start from zero values taken
            // from the first vertex's position type.
            var first = points.First();
            var _out = VertexPoint.Create(first.Vertex.Owner, first.Vertex.Position.Zero, Vector2.Zero);
            _out.Normal = Vector3.Zero;
            int count = 0;
            foreach (var loop in points)
            {
                _out.Position.Add(loop.Vertex.Position);
                // Lifted nullable addition turns the sum into null once any vertex lacks texture
                // coordinates, and the later division keeps it null.
                _out.TexCoords += loop.Vertex.TexCoords;
                _out.Normal += loop.Vertex.Normal;
                if (count == 0)
                {
                    // Bones and weights come from the first loop only, and that array is shared
                    // rather than averaged.
                    _out.Bones = loop.Vertex.Bones;
                    _out.BlendWeights = loop.Vertex.BlendWeights;
                }
                count++;
            }
            _out.Position.DivBy(count);
            _out.TexCoords /= count;
            _out.Normal.Normalize();

            return _out;
        }

        #region IGCFreeMember Impliment
        public IGCFreeOwner Owner { get; set; }

        public static VertexPoint Create(IGCFreeOwner owner, IVector3 position, Vector2? texCoords = default(Vector2?))
        {
            // A null from the pool means no reusable instance; only freshly built vertices are
            // added to the owner.
            var _out = Pool.Get(owner);            
            if(_out == null)
            {
                _out = new VertexPoint();
                owner.AddMember(_out);
            }
            _out.Position = position;            
            _out.TexCoords = texCoords;
            return _out;
        }

        public virtual void Clear()
        {
            Position = WorldVec3.Empty;
            TexCoords = null;
            Normal = Vector3.Forward;
            Bones = null;
            BlendWeights = new Vector4(1f, 0f, 0f, 0f);
        }

        public void Free()
        {
            Pool.Free(this);
        }
        #endregion
    }
}
