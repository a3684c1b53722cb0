/*
 * A file item holding a BlocklyTree, read through Tree or obtained through GetOrCreateTree.
 */
namespace CodeModel.Blockly.Models
{
  public interface ITreesContainerFileItem
  {
    BlocklyTree Tree { get; }
    BlocklyTree GetOrCreateTree();
  }

}
