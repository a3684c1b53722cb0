/*
 * Sets bone parenting between a base layer instance and another layer instance, returning a bool.
 */
using CodeModel.Blockly.Models.Compose;

namespace CodeModel.Blockly.Models
{
  public interface IComposeSetBoneParent
  {
    bool SetBoneParent(PatternInstance baseLayer, PatternInstance layer);
  }
}
