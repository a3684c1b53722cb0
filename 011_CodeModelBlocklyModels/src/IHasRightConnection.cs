/*
 * Lets a block accept another BlocklyBlock inserted at its right connection.
 */
namespace CodeModel.Blockly.Models
{
  public interface IHasRightConnection
  {
    void InsertRightConnection(BlocklyBlock block);
  }
}
