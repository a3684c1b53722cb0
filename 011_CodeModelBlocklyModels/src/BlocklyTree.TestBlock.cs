/*
 * Defines a block that breaks into an attached debugger when constructed. It validates by checking
 * that every field reads successfully and then recursing through the NextSibling chain, and
 * GetValue reports a fixed result.
 */
using Microsoft.Xna.Framework;
using SandboxLib;
using SandboxLib.Foundations;
using SandboxLib.Utils;
using SandboxLib.MathSpace;
using System.Xml;

namespace CodeModel.Blockly.Models
{
  public class BlocklyTestBlock : BlocklyBlock, IBlockVariable
  {
    public new string Name { get; set; }

    public BlocklyTestBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node) : base(tree, parent, prevSibling, node, 0)
    {
      if (System.Diagnostics.Debugger.IsAttached)
        System.Diagnostics.Debugger.Break();
    }

    public override bool TryCalculateValues(object prevData)
    {
      // Stops at the first field whose value fails, so NextSibling is not checked in that case.
      foreach (BlocklyBlockChild field in Fields)
        if (!field.GetValue().Success)
          return FailurePoint_NoMsg();

      if (NextSibling != null && !NextSibling.TryCalculateValues(prevData))
        return FailurePoint_NoMsg();

      return true;
    }

    public override Err<object> GetValue()
    {
      return new Err<object>(null, true, null);
    }
  }
}
