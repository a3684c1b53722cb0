/*
 * A pose block added to an animation clip, carrying a duration in seconds and an interpolation,
 * and building a PoseBuilder from the model's bone list through CreatePose.
 */
using System.Collections.Generic;
using Ode.Model;
using Ode.Animation;

namespace CodeModel.Blockly.Models
{
  public interface IAnimClipAddedPoseBlock
  {
    AnimPoseBlock PoseBlock { get; set; }
    float DurationSecs { get; set; }
    AnimInterpolation Interpolation { get; set; }
    PoseBuilder CreatePose(List<ODEBone> modelBones);
  }
}
