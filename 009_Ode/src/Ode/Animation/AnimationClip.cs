using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using SandboxLib;
using SandboxLib.MathSpace;

namespace Ode.Animation
{
    [Serializable] 
    public class AnimationClip
    {
        public string Name;
        public readonly List<TimedPose> Poses;
        public bool Loops;

        /// <summary>
        /// Sum of every pose's duration; 0 when there are no poses.
        /// </summary>
        public float TotalDuration
        {
            get
            {
                return Poses.Select(p => p.DurationSecs).Sum();
            }
        }

        /// <summary>
        /// Leaves Poses null, so TotalDuration throws on an instance built this way.
        /// </summary>
        public AnimationClip()
        {

        }

        public AnimationClip(string name)
        {
            Name = name;
            Poses = new List<TimedPose>();
        }
    }
}
