/*
 * Holds an exportable clip as a list of timed decomposed poses and prepares it for export.
 * FillOutBlanks gives every pose an entry for each model bone, AddFrames resamples the clip into
 * 0.04-second frames by blending neighbouring poses, and CreateLoop appends a copy of the first
 * pose. AnimationClipProxy stores a clip by name so it can be relinked after loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ode.Model;
using Sandbox.Animation;
using SandboxLib.MathSpace;

namespace Ode.Animation
{
    [Serializable]
    public class AnimationExportClip
    {
        public string Name;
        public readonly List<TimedDecomposedPose> Poses;
        public bool Loops;

        /// <summary>
        /// Sum of every pose's duration; 0 for an empty list.
        /// </summary>
        public float TotalDuration
        {
            get { return Poses.Select(p => p.DurationSecs).Sum(); }
        }

        public AnimationExportClip() { }

        public AnimationExportClip(string name)
        {
            Name = name;
            Poses = new List<TimedDecomposedPose>();
        }

        public void FillOutBlanks(List<ODEBone> modelBones)
        {
            foreach (var pose in Poses)
            {
                for (int i = 0; i < modelBones.Count; i++)
                {
                    // Missing indices 0 to modelBones.Count - 1 get a default SRTContainer;
                    // existing entries are kept.
                    if (!pose.Pose.BoneTransforms.ContainsKey(i))
                    {
                        pose.Pose.BoneTransforms.Add(i, new SRTContainer());
                    }
                }
            }
        }
        
        public void AddFrames()
        {
            float fps = 0.04f;
            for (int i = 1; i < Poses.Count; i++)
            {
                var prev1 = Poses[i - 1];
                var next1 = Poses[i];
                var totalDuration = prev1.DurationSecs;
                if(totalDuration > fps)
                {
                    // Example: a 0.1 s gap gives count 2 and remaining 0.1 % 0.08 = 0.02, so
                    // blends at 0.4 and 0.8 are inserted and the durations become 0.04, 0.04,
                    // 0.02, still summing to 0.1.
                    int count = (int)(totalDuration / fps);
                    var remaining = totalDuration % (count * fps);

                    // An exact multiple would leave a zero-length final frame, so one frame fewer
                    // is inserted and the last keeps a full step.
                    if(remaining == 0)
                    {
                        count--;
                        remaining = fps;
                    }
                    TimedDecomposedPose last = null;
                    for(int j = 1; j <= count ; j++)
                    {
                        var blend = PoseBuilder.Blend(prev1.Pose, next1.Pose, (j * fps) / totalDuration);
                        // Each blend goes in before next1 and i moves past it, keeping prev,
                        // blends, next1 in order, so the next outer pass starts from next1.
                        Poses.Insert(i, last = new TimedDecomposedPose(blend.ToDecomposedPose(), fps, next1.Interpolation));
                        i++;
                    }
                    prev1.DurationSecs = fps;
                    last.DurationSecs = remaining;
                }
            }

            // Last throws on an empty list, so at least one pose is required.
            Poses.Last().DurationSecs = fps;
        }

        public void CreateLoop()
        {
            var conv = new PoseBuilder();
            conv.AddPose(Poses.First().Pose);
            // The copy takes the last pose's duration and interpolation.
            Poses.Add( new TimedDecomposedPose(conv.ToDecomposedPose(), Poses.Last().DurationSecs, Poses.Last().Interpolation));
            Loops = true;
        }
    }

    [Serializable]
    public struct AnimationClipProxy
    {
        [NonSerialized]
        public AnimationClip Anim;
        public string Name;

        public AnimationClipProxy(AnimationClip anim)
        {
            Anim = anim;
            Name = anim != null ? anim.Name : null;
        }

        /// <summary>
        /// After loading, Anim is looked up by Name; an unknown name sets Anim to null, and a null
        /// Name leaves it unchanged.
        /// </summary>
        public void Restore(Dictionary<string, AnimationClip> animations)
        {
            if(Name != null)
                animations.TryGetValue(Name, out Anim);
        }
    }
}
