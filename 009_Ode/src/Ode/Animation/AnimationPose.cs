/*
 * Defines the pose types used by the animation code and the builder that creates and blends them.
 * A Pose maps flattened bone indices to full matrices, while a DecomposedPose maps them to scale,
 * rotation and translation containers; the Timed variants add a duration and interpolation mode
 * for one clip frame. PoseBuilder collects per-bone SRT edits, created on first use, can merge
 * other poses into them, and emits either form, with Blend producing an in-between pose from two
 * decomposed ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Ode.Model;
using SandboxLib;
using SandboxLib.MathSpace;
using SandboxLib.Utils;

namespace Ode.Animation
{
    [Serializable]
    public class TimedPose
    {
        public Pose Pose;
        public float DurationSecs;
        public AnimInterpolation Interpolation;

        public TimedPose() { }

        public TimedPose(Pose pose, float durationSecs, AnimInterpolation interpolation)
        {
            Pose = pose;
            DurationSecs = durationSecs;
            Interpolation = interpolation;
        }
    }

    [Serializable]
    public class TimedDecomposedPose
    {
        public DecomposedPose Pose;
        public float DurationSecs;
        public AnimInterpolation Interpolation;

        public TimedDecomposedPose() { }
        
        public TimedDecomposedPose(DecomposedPose pose, float durationSecs, AnimInterpolation interpolation)
        {
            Pose = pose;
            DurationSecs = durationSecs;
            Interpolation = interpolation;
        }

        public override string ToString()
        {
            var val = Pose.BoneTransforms.FirstOrDefault();
            // Shows only the first bone's transform, or the base type name when the pose has no
            // bones.
            return string.Format("Dur {0}: ", DurationSecs) + (Pose.BoneTransforms.Count == 0 ? base.ToString() :
                                            string.Format("TR {0}, ROT {1}, SC {2}",val.Value.Transform.translation, val.Value.Transform.rotation, val.Value.Transform.scale));
        }
    }
    
    [Serializable]
    public class Pose
    {
        public SerializableDictionary<int, Matrix> BoneTransforms;

        public Pose() { BoneTransforms = new SerializableDictionary<int, Matrix>(); }

        public Pose(SerializableDictionary<int, Matrix> boneTransforms) { BoneTransforms = boneTransforms; }

        /// <summary>
        /// Bones in both poses get this pose's matrix multiplied by the other's; bones only in the
        /// other pose are added; bones only in this pose are untouched.
        /// </summary>
        public void ConcatPose(Pose pose)
        {
            foreach (var item in pose.BoneTransforms)
            {
                Matrix val;
                if (BoneTransforms.TryGetValue(item.Key, out val))
                {
                    BoneTransforms[item.Key] = val * item.Value;
                }
                else
                {
                    BoneTransforms.Add(item.Key, item.Value);
                }
            }
        }

        /// <summary>
        /// Bones with no entry get Identity instead of null.
        /// </summary>
        public Matrix? GetTransformWithOffset(ODEBone bone)
        {
            Matrix matrix4;
            if (BoneTransforms.TryGetValue(bone.FlattenIndex, out matrix4))
            {
                return matrix4;
            }
            return Matrix.Identity;
        }
    }

    public class DecomposedPose
    {
        public Dictionary<int, SRTContainer> BoneTransforms;

        public DecomposedPose() { BoneTransforms = new Dictionary<int, SRTContainer>(); }

        public DecomposedPose(Dictionary<int, SRTContainer> boneTransforms) { BoneTransforms = boneTransforms; }
    }
    
    public class PoseBuilder
    {
        /// <summary>
        /// Keyed by bone flatten index; entries are created on first use by GetOrAdd and shared
        /// with any DecomposedPose returned by ToDecomposedPose.
        /// </summary>
        private readonly Dictionary<int, SRTContainer> currentBoneTransforms;

        public PoseBuilder() { currentBoneTransforms = new Dictionary<int, SRTContainer>(); }

        /// <summary>
        /// Scale and rotation compose by multiplication and translation by addition, so repeated
        /// calls on one bone accumulate; each call returns this for chaining.
        /// </summary>
        public PoseBuilder Scale(int boneFlattenIndex, Vector3 scale)
        {
            GetOrAdd(boneFlattenIndex).Transform.scale *= scale;
            return this;
        }

        public PoseBuilder RotateAxisEuler(int boneFlattenIndex, Quaternion rotation)
        {
            GetOrAdd(boneFlattenIndex).Transform.rotation *= rotation;
            return this;
        }

        public PoseBuilder Translate(int boneFlattenIndex, Vector3 moveDelta)
        {
            GetOrAdd(boneFlattenIndex).Transform.translation += moveDelta;
            return this;
        }

        private SRTContainer GetOrAdd(int boneFlattenIndex)
        {
            SRTContainer val;
            if (!currentBoneTransforms.TryGetValue(boneFlattenIndex, out val))
            {
                val = new SRTContainer();
                currentBoneTransforms.Add(boneFlattenIndex, val);
            }
            return val;
        }

        public void AddPose(PoseBuilder poseBuilder)
        {
            foreach (var item in poseBuilder.currentBoneTransforms)
            {
                GetOrAdd(item.Key).Transform.Addi(item.Value.Transform);
            }
        }

        public void AddPose(DecomposedPose pose)
        {
            foreach (var item in pose.BoneTransforms)
            {
                GetOrAdd(item.Key).Transform.Addi(item.Value.Transform);
            }
        }

        /// <summary>
        /// Combines each bone with Addi the same way AddPose(DecomposedPose) does.
        /// </summary>
        public void ReplaceButAddRotation(DecomposedPose pose)
        {
            foreach (var item in pose.BoneTransforms)
            {
                GetOrAdd(item.Key).Transform.Addi(item.Value.Transform);
            }
        }

        public Pose ToPose()
        {
            // Each bone's SRT is collapsed into its TransformMat matrix.
            return new Pose(currentBoneTransforms
                .ToSDictionary(b => b.Key, b => b.Value.Transform.TransformMat));
        }

        public DecomposedPose ToDecomposedPose()
        {
            // Passes the builder's own dictionary rather than a copy, so later edits through this
            // builder also change the returned pose.
            return new DecomposedPose(currentBoneTransforms);
        }
        
        public static PoseBuilder Blend(DecomposedPose prev, DecomposedPose next, float percent)
        {
            var builder = new PoseBuilder();
            // Bones only in prev keep prev's transform; bones only in next are slerped starting
            // from a fresh SRTContainer.
            builder.AddPose(prev);
            foreach (var pose in next.BoneTransforms)
            {
                var boneTransform = builder.GetOrAdd(pose.Key);
                boneTransform.Transform = SRTMatrix.Slerp(boneTransform.Transform, pose.Value.Transform, percent);
            }
            return builder;
        }
        
        /// <summary>
        /// Angles are degrees on a 360 circle and the shorter way round is taken, forward on a tie.
        /// Example: prev 350, next 10 gives dist1 20 and dist2 340, so percent 0.5 returns 360; the
        /// result is not wrapped back into 0 to 360.
        /// </summary>
        private static float BlendRotation(float prev, float next, float percent)
        {
            if (prev == next) return prev;


            float dist1;
            if(next >= prev)
                dist1 = next - prev;
            else
                dist1 = 360 - prev + next;

            float dist2;
            if (next <= prev)
                dist2 = prev - next;
            else
                dist2 = prev + (360 - next);

            if (dist1 <= dist2)
                return prev + (dist1 * percent);
            else
            {
                // rotate backwards
                return prev - (dist2 * percent);
            }

        }
    }
}
