using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sandbox.Animation
{
    /// <summary>
    /// A bone of the skeleton with its rest (bind) transform relative to its parent.
    /// </summary>
    public class BonePose
    {
        public string Name { get; set; }

        public int Index { get; set; }

        public BonePose Parent { get; set; }

        public Matrix DefaultTransform { get; set; }
    }

    /// <summary>
    /// The skeleton's bones in model order (a parent comes before its children).
    /// </summary>
    public class BonePoseCollection : List<BonePose>
    {
        public BonePose this[string name] => this.First(b => b.Name == name);

        public static BonePoseCollection FromModelBoneCollection(ModelBoneCollection bones)
        {
            var poses = new BonePoseCollection();
            foreach (var bone in bones)
            {
                poses.Add(new BonePose { Name = bone.Name, Index = bone.Index, DefaultTransform = bone.Transform });
            }

            foreach (var bone in bones)
            {
                poses[bone.Index].Parent = bone.Parent == null ? null : poses[bone.Parent.Index];
            }

            return poses;
        }

        /// <summary>
        /// Writes each bone's model-space transform: its local transform from the player (or its
        /// rest transform when the clip leaves it alone), blended towards the second player's by
        /// blendFactor, times its parent's.
        /// </summary>
        public void CopyAbsoluteTransformsTo(Matrix[] transforms, AnimationPlayer player, AnimationPlayer blendPlayer, float blendFactor)
        {
            foreach (var bone in this)
            {
                var local = Local(bone, player);
                if (blendPlayer != null)
                {
                    local = Matrix.Lerp(local, Local(bone, blendPlayer), blendFactor);
                }

                transforms[bone.Index] = bone.Parent == null ? local : local * transforms[bone.Parent.Index];
            }
        }

        private static Matrix Local(BonePose bone, AnimationPlayer player)
        {
            return player != null && player.TryGetBoneTransform(bone.Name, out var transform) ? transform : bone.DefaultTransform;
        }
    }

    /// <summary>
    /// One bone of a skinned mesh's palette: the bone it follows and its inverse bind pose.
    /// </summary>
    [Serializable]
    public class SkinInfo
    {
        public Matrix InverseBindPoseTransform { get; set; }

        public int BoneIndex { get; set; }

        public int PaletteIndex { get; set; }
    }

    [Serializable]
    public class SkinInfoCollection : List<SkinInfo>
    {
    }

    public static class Util
    {
        /// <summary>
        /// A mesh is skinned when its vertices carry blend weights.
        /// </summary>
        public static bool IsSkinned(ModelMesh mesh)
        {
            return mesh.MeshParts.Any(part => part.VertexBuffer.VertexDeclaration.GetVertexElements()
                .Any(element => element.VertexElementUsage == VertexElementUsage.BlendWeight));
        }
    }
}
