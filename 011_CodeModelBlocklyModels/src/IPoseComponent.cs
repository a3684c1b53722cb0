/*
 * Adds a transform to a PoseBuilder that is changed in place, given the model's ODEBone list.
 */
using Ode.Animation;
using Ode.Model;
using System.Collections.Generic;

namespace CodeModel.Blockly.Models
{
  public interface IPoseComponent
  {
    void AddPoseTransform(PoseBuilder mut_pose, List<ODEBone> bones);
  }
}
