/*
 * Represents one pose step inside an animation clip chain. It reads its pose name, duration and
 * interpolation fields, resolves the name to an AnimPoseBlock, then appends itself to the list
 * passed down the chain. The clip head, AnimClipVar, clears that list and hands it to its first
 * sibling. Each step forwards the same list to its own next sibling, so the list ends up in chain
 * order. CreatePose later turns the resolved pose into bone data for the clip builder.
 */
using Ode.Animation;
using System;
using SandboxLib.Foundations;
using System.Collections.Generic;
using System.Xml;

namespace CodeModel.Blockly.Models
{
    public class AnimClipAddedPoseBlock : BlocklyBlock, IAnimClipAddedPoseBlock
    {
        public AnimPoseBlock PoseBlock { get; set; }
        public float DurationSecs { get; set; }
        public AnimInterpolation Interpolation { get; set; }

        public AnimClipAddedPoseBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
            : base(tree, parent, prevSibling, node, 1)
        {
        }

        public override bool TryCalculateValues(object prevData)
        {
            // A null or differently typed prevData means the block is not running under a clip
            // chain, so it warns and adds nothing.
            var list = prevData as List<IAnimClipAddedPoseBlock>;
            if (list == null)
                return WarningPoint_NoMsg();

            string poseName = null;
            foreach (var field in this.Fields)
            {
                var result = field.GetValue();
                if (!result.Success)
                    return FailurePoint_NoMsg();

                switch (field.Name)
                {
                    case "poseName":
                        poseName = (string)result.Result;
                        break;

                    case "durationSecs":
                        float durationSecs;
                        if (!ParseFloat(result.Result, out durationSecs))
                            return FailurePoint("Number expected", "Enter a valid number");
                        DurationSecs = durationSecs;
                        break;

                    case "interpolation":
                        // Strings other than these three leave Interpolation at its previous
                        // value.
                        switch ((string)result.Result)
                        {
                            case "lerp":
                                Interpolation = AnimInterpolation.Lerp;
                                break;

                            case "slerp":
                                Interpolation = AnimInterpolation.SLerp;
                                break;

                            case "cubic":
                                Interpolation = AnimInterpolation.Cubic;
                                break;
                        }
                        break;

                    default:
                        throw new NotSupportedException();
                }
            }

            // The name is resolved after the loop so that every field is read first. A missing
            // pose returns here, which leaves this block and every later step out of the list.
            PoseBlock = AddOrUpdateVariable<AnimPoseBlock>(0, poseName);
            if (PoseBlock == null)
                return WarningPoint("Pose not found", "Check pose block actually exists");

            list.Add(this);

            // The next step's result is ignored, so a failure further down still reports success
            // for this block.
            if (NextSibling != null)
                NextSibling.TryCalculateValues(prevData);

            return true;
        }

        public override Err<object> GetValue()
        {
            return new Err<object>(null);
        }

        public Ode.Animation.PoseBuilder CreatePose(List<Ode.Model.ODEBone> modelBones)
        {
            // PoseBlock is non-null for every block in a clip's list, because a block whose lookup
            // failed never adds itself.
            return PoseBlock.CreatePose(modelBones);
        }
    }
}
