using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Sandbox.Animation
{
    /// <summary>
    /// Plays something that ends; Restore binds it again to its clips after deserialisation.
    /// </summary>
    public interface IAnimationPlayer
    {
        bool HasEnded { get; }

        void Restore(object animations);
    }

    /// <summary>
    /// One bone's local transform at a time in a clip.
    /// </summary>
    [Serializable]
    public struct Keyframe
    {
        public TimeSpan Time;
        public Matrix Transform;

        public Keyframe(TimeSpan time, Matrix transform)
        {
            Time = time;
            Transform = transform;
        }
    }

    /// <summary>
    /// A named clip: for each animated bone, its keyframes in time order.
    /// </summary>
    [Serializable]
    public class AnimationInfo
    {
        public string Name { get; set; }

        public TimeSpan Duration { get; set; }

        public Dictionary<string, List<Keyframe>> Channels { get; } = new Dictionary<string, List<Keyframe>>();

        /// <summary>
        /// The bone's local transform at the time, interpolated between its two nearest keyframes;
        /// false for a bone the clip does not animate.
        /// </summary>
        public bool TryGetBoneTransform(string boneName, TimeSpan time, out Matrix transform)
        {
            transform = Matrix.Identity;
            if (!Channels.TryGetValue(boneName, out var frames) || frames.Count == 0)
            {
                return false;
            }

            var next = frames.FindIndex(f => f.Time > time);
            if (next <= 0)
            {
                transform = frames[next == 0 ? 0 : frames.Count - 1].Transform;
                return true;
            }

            var from = frames[next - 1];
            var to = frames[next];
            var amount = (float)((time - from.Time).Ticks / (double)(to.Time - from.Time).Ticks);
            transform = Matrix.Lerp(from.Transform, to.Transform, amount);
            return true;
        }
    }

    /// <summary>
    /// A model's clips by name, as its content processor stores them in the model's tag.
    /// </summary>
    [Serializable]
    public class AnimationInfoCollection : Dictionary<string, AnimationInfo>
    {
        public static AnimationInfoCollection FromModel(Microsoft.Xna.Framework.Graphics.Model model)
        {
            var tag = model.Tag as IDictionary<string, object>;
            return tag != null && tag.TryGetValue("Animations", out var animations) && animations is AnimationInfoCollection collection
                ? collection
                : new AnimationInfoCollection();
        }
    }

    /// <summary>
    /// Plays one clip: the time advances by the elapsed ticks times the speed, wrapping when
    /// looping and stopping at the end otherwise.
    /// </summary>
    [Serializable]
    public class AnimationPlayer : IAnimationPlayer
    {
        public AnimationInfo AnimationSource { get; private set; }

        public bool IsLooping { get; set; }

        public double SpeedFactor { get; set; } = 1.0;

        public TimeSpan CurrentTime { get; private set; }

        public bool HasEnded { get; private set; }

        public AnimationPlayer(AnimationInfo animation)
        {
            AnimationSource = animation;
        }

        public void Update(long elapsedTicks)
        {
            if (HasEnded)
            {
                return;
            }

            var time = CurrentTime.Ticks + (long)(elapsedTicks * SpeedFactor);
            var duration = AnimationSource.Duration.Ticks;
            if (time >= duration)
            {
                if (IsLooping && duration > 0)
                {
                    time %= duration;
                }
                else
                {
                    time = duration;
                    HasEnded = true;
                }
            }

            CurrentTime = TimeSpan.FromTicks(time);
        }

        public bool TryGetBoneTransform(string boneName, out Matrix transform)
        {
            return AnimationSource.TryGetBoneTransform(boneName, CurrentTime, out transform);
        }

        public void Restore(object animations)
        {
            if (animations is AnimationInfoCollection collection && collection.TryGetValue(AnimationSource.Name, out var animation))
            {
                AnimationSource = animation;
            }
        }
    }
}
