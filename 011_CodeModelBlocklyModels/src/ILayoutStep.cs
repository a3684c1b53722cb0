/*
 * One step of a UV layout, performed on a UVFlattenedLayout and returning a bool.
 */
namespace CodeModel.Blockly.Models
{
  public interface ILayoutStep
  {
    bool Perform(UVFlattenedLayout flattenResult);
  }
}
