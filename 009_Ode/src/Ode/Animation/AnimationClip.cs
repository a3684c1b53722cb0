/*
 * Holds a named animation as an ordered list of timed poses plus a loop flag. The name constructor
 * starts an empty pose list, while the parameterless one leaves Poses null for a serializer to
 * fill.
 */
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
        public List<TimedPose> Poses;
        public bool Loops;

        public float TotalDuration
        {
            get
            {
                // Sums DurationSecs over the poses, and an empty list gives 0. For example, poses
                // of 0.5 and 0.25 seconds give 0.75.
                return Poses.Select(p => p.DurationSecs).Sum();
            }
        }

        /// <summary>
        /// For XmlSerializer, which sets Poses; TotalDuration throws until it is set.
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
