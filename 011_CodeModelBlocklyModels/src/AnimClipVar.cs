/*
 * Heads an animation clip chain. It reads the clip name and loop flag, then rebuilds poseList by
 * handing it to the pose steps below it. It converts that list into runtime clips or export clips.
 * TryCalculateValues must run before CreateClip or CreateExportClip, because those two only read
 * the cached list.
 */
using Ode.Animation;
using SandboxLib.Foundations;
using SandboxLib.MathSpace;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace CodeModel.Blockly.Models
{
    public class AnimClipVar : BlocklyBlock, IBlockVariable
    {
        public string Name { get; set; }
        /// <summary>
        /// Parsed from the "loop" field text with bool.TryParse, so only "true" or "false" in any
        /// letter case is accepted.
        /// </summary>
        public bool loop;
        public List<IAnimClipAddedPoseBlock> poseList;

        public AnimClipVar(BlocklyTree tree, XmlNode node)
            : base(tree, null, null, node)
        {
            poseList = new List<IAnimClipAddedPoseBlock>();
        }

        public override bool TryCalculateValues(object prevData)
        {
            // Cleared first because each pose step appends itself. Without this, repeated
            // evaluation would duplicate every pose.
            poseList.Clear();

            foreach (var field in Fields)
            {
                var result = field.GetValue();
                if (!result.Success)
                    return FailurePoint_NoMsg();

                switch (field.Name)
                {
                    case "clipName":
                        Name = (string)result.Result;
                        break;

                    case "loop":
                        if (!bool.TryParse((string)result.Result, out loop))
                            return WarningPoint_NoMsg();
                        break;
                }
            }

            // Only the first step's result is checked. A failure makes this block return false and
            // skips the dirty marking.
            if (NextSibling != null && !NextSibling.TryCalculateValues(poseList))
                return false;

            // Only the clip that is currently selected gets flagged; other clips can be
            // recalculated without setting the flag.
            if (this == BProject.UserSelection.SelectedClipBlock)
                BProject.UserSelection.SetSelectedAnimClipIsDirty();

            return true;
        }

        public override Err<object> GetValue()
        {
            return new Err<object>(null, false);
        }

        public BlocklyBlock GetModelBlock()
        {
            var firstPose = poseList?.FirstOrDefault();
            // Null when the clip has no poses; otherwise this is the model block of the first
            // pose.
            return firstPose?.PoseBlock.GetModelBlock();
        }

        public Ode.Animation.AnimationClip CreateClip(List<Ode.Model.ODEBone> modelBones)
        {
            var clip = new Ode.Animation.AnimationClip(this.Name);
            foreach (var pose in poseList)
                clip.Poses.Add(new TimedPose(pose.CreatePose(modelBones).ToPose(), pose.DurationSecs, pose.Interpolation));
            clip.Loops = loop;
            return clip;
        }

        public AnimationExportClip CreateExportClip(List<Ode.Model.ODEBone> modelBones)
        {
            var clip = new Ode.Animation.AnimationExportClip(this.Name);
            foreach (var pose in poseList)
                clip.Poses.Add(new TimedDecomposedPose(pose.CreatePose(modelBones).ToDecomposedPose(), pose.DurationSecs, pose.Interpolation));
            clip.FillOutBlanks(modelBones);
            if (loop)
                clip.CreateLoop();
            clip.AddFrames();
            return clip;
        }
    }
}
