/*
 * Plays a clip of timed poses by tracking elapsed time and giving each bone an interpolated local
 * transform. SetClip resets the timing. Update advances the clock and steps through poses, looping
 * or ending at the clip's end. GetAnimationTransform blends the current pose toward the next by
 * the time spent in the current pose, using that frame's interpolation mode. The clip is held in
 * an AnimationClipProxy, so only its name is serialized and Restore must be given the loaded clips
 * to relink it.
 */
using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Ode.Model;
using Sandbox.Animation;
using SandboxLib;
using SandboxLib.MathSpace;

namespace Ode.Animation
{
    [Serializable]
    public class OdeAnimationPlayer : IAnimationPlayer
    {
        public AnimationClip clip
        {
            get { return clipProxy.Anim; }
            set { clipProxy = new AnimationClipProxy(value); }
        }
        private AnimationClipProxy clipProxy;

        [XmlIgnore]
        public bool HasEnded { get; private set; }
        /// <summary>
        /// Time since the clip start or the last loop restart.
        /// </summary>
        private TimeSpan curDuration;
        private int curPoseIndex;
        /// <summary>
        /// Current pose window in clip seconds; durations 0.04, 0.04, 0.02 give windows 0 to 0.04,
        /// 0.04 to 0.08 and 0.08 to 0.1.
        /// </summary>
        private float curPoseStartDuration;
        private float curPoseEndDuration;

        public OdeAnimationPlayer()
        {
            HasEnded = true;
        }

        public void Restore(object animations)
        {
            clipProxy.Restore((System.Collections.Generic.Dictionary<string, AnimationClip>)animations);
        }

        public void SetClip(AnimationClip clip)
        {
            this.clip = clip;
            curDuration = TimeSpan.Zero;
            curPoseIndex = 0;
            curPoseStartDuration = 0;
            // A null or empty clip is marked ended, so Update and GetAnimationTransform do
            // nothing.
            if (clip != null && clip.Poses.Count > 0)
            {
                curPoseEndDuration = clip.Poses[0].DurationSecs;
                HasEnded = false;
            }
            else
            {
                curPoseEndDuration = 0;
                HasEnded = true;
            }
        }

        public void Update(TimeSpan elapsed)
        {
            if (clip == null || HasEnded) return;

            curDuration += elapsed;
            
            // At most one pose is advanced per call, so a large elapsed value is caught up over
            // later calls.
            if(curDuration.TotalSeconds > curPoseEndDuration)
            {
                curPoseIndex++;
                if(curPoseIndex < clip.Poses.Count)
                {
                    curPoseStartDuration = curPoseEndDuration;
                    curPoseEndDuration += clip.Poses[curPoseIndex].DurationSecs;
                }
                else if(clip.Loops)
                {
                    // Restarting at zero drops any time that ran past the clip end.
                    curDuration = TimeSpan.Zero;
                    curPoseIndex = 0;
                    curPoseStartDuration = 0;
                    curPoseEndDuration = clip.Poses[0].DurationSecs;
                }
                else
                    HasEnded = true;
            }
        }

        public Pose CurrentPose
        {
            get
            {
                // Throws if no clip is set.
                return clip.Poses[curPoseIndex].Pose;
            }
        }

        public Pose NextPose
        {
            get
            {
                if (curPoseIndex + 1 < clip.Poses.Count)
                {
                    return clip.Poses[curPoseIndex + 1].Pose;
                }
                // On the final pose a looping clip blends back to the first pose; otherwise null
                // makes the current pose hold unchanged.
                return clip.Loops ? clip.Poses[0].Pose : null;
            }
        }

        public bool GetAnimationTransform(ODEBone bone, out Matrix animationLocalTransform)
        {
            if(clip == null || HasEnded)
            {
                animationLocalTransform = Matrix.Identity;
                return false;
            }

            {
                Matrix? val;
                Matrix? m;
                if ((m = val = CurrentPose.GetTransformWithOffset(bone)).HasValue)
                {
                    var next = NextPose;
                    Matrix? next2;
                    if (next != null && (next2 = m = next.GetTransformWithOffset(bone)).HasValue)
                    {
                        // Fraction through the current pose: start 0.04, duration 0.04 and a clock
                        // of 0.05 give 0.25. It can exceed 1 while Update is still catching up
                        // over several poses.
                        float lerpAmount = ((float)curDuration.TotalSeconds - curPoseStartDuration) / clip.Poses[curPoseIndex].DurationSecs;
                        var start = val.Value;
                        var end = next2.Value;
                        // The current frame's mode controls the blend toward the next frame; any
                        // other mode throws.
                        switch (clip.Poses[curPoseIndex].Interpolation)
                        {
                            case AnimInterpolation.Lerp:
                                LerpMatrix(ref start, ref end, lerpAmount, out animationLocalTransform);
                                break;
                            case AnimInterpolation.SLerp:
                                MatrixExt.SlerpMatrix(ref start, ref end, lerpAmount, out animationLocalTransform);
                                break;
                            case AnimInterpolation.Cubic:
                                MatrixExt.SmoothstepMatrix(ref start, ref end, lerpAmount, out animationLocalTransform);
                                break;
                            default:
                                throw new NotImplementedException();
                        }
                    }
                    else
                    {
                        animationLocalTransform = val.Value;
                    }
                    return true;
                }
                else
                {
                    animationLocalTransform = Matrix.Identity;
                    return false;
                }
            }
        }

        /// <summary>
        /// Decompose gives scale, rotation and translation. Each is interpolated linearly and
        /// recombined as scale, then rotation, then translation. XNA's Quaternion.Lerp normalizes
        /// its result, so the rotation stays a unit quaternion.
        /// </summary>
        public static void LerpMatrix(ref Matrix start, ref Matrix end, float slerpAmount, out Matrix result)
        {
            Quaternion quaternion;
            Quaternion quaternion2;
            Quaternion quaternion3;
            Vector3 vector;
            Vector3 vector2;
            Vector3 vector3;
            Vector3 vector4;
            Vector3 vector5;
            start.Decompose(out vector4, out quaternion, out vector);
            end.Decompose(out vector5, out quaternion2, out vector2);
            Quaternion.Lerp(ref quaternion, ref quaternion2, slerpAmount, out quaternion3);
            Vector3.Lerp(ref vector, ref vector2, slerpAmount, out vector3);
            Vector3 vector6;
            Vector3.Lerp(ref vector4, ref vector5, slerpAmount, out vector6);
            result = Matrix.CreateScale(vector6) * Matrix.CreateFromQuaternion(quaternion3) * Matrix.CreateTranslation(vector3);

        }
    }
}
