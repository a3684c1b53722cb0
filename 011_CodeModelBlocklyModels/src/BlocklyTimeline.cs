/*
 * Defines the timeline item version and the six kinds of timeline tab item, from Pattern through
 * Export.
 */
using SandboxLib.MathSpace;
using Newtonsoft.Json;

namespace CodeModel.Blockly.Models
{
  public enum TimelineItemVersion
  {
    _1,
  }

  public enum TimelineTabItemType
  {
    Pattern,
    Compose,
    UV,
    AnimPose,
    AnimClip,
    Export
  }
}
