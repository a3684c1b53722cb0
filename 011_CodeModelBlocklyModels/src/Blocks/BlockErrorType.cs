/*
 * Grades a block issue as either an error or a warning.
 */
namespace CodeModel.Blockly.Models.Blocks
{
  public enum BlockErrorType
  {
    Error,
    Warning,
  }
}
