/*
 * Exposes a settable Name for blocks that act as variables.
 */
namespace CodeModel.Blockly.Models
{
  public interface IBlockVariable
  {
    string Name { get; set; }
  }
}
