/*
 * Models the children of a Blockly block parsed from XML: fields that hold literal text, and value
 * or statement inputs that hold one nested block. Both kinds share a Name and expose GetBlock and
 * GetValue. A field returns its own text, while a value input defers to its active block. Value
 * and statement inputs build their nested block through BlocklyTree.CreateBlockFrom during
 * construction, and SetActive relinks parents when the block is replaced.
 */
using Microsoft.Xna.Framework;
using SandboxLib;
using SandboxLib.Foundations;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SandboxLib.MathSpace;
using Math = System.Math;
 
namespace CodeModel.Blockly.Models
{
  public abstract class BlocklyBlockChild : BlocklyBase
  {
    /// <summary>
    /// Taken from the XML name attribute; null when the attribute is absent or the
    /// parameterless-node constructor is used.
    /// </summary>
    public string Name;

    public BlocklyBlockChild(BlocklyTree tree, BlocklyBase parent, int variableCount) : base(tree, parent, variableCount)
    {
    }

    public abstract BlocklyBlock GetBlock();

    public abstract Err<object> GetValue();
  }

  public class BlocklyField : BlocklyBlockChild
  {
    public string Value;

    public BlocklyField(BlocklyTree tree, BlocklyBase parent, XmlNode node) : base(tree, parent, 0)
    {
      Name = node.Attribute("name")?.Value;
      Value = node.InnerText;
    }

    public override BlocklyBlock GetBlock()
    {
      return null;
    }

    /// <summary>
    /// Returns null rather than an empty sequence, so tree walkers must check before iterating.
    /// </summary>
    public override IEnumerable<BlocklyBase> GetChildren()
    {
      return null;
    }

    public override Err<object> GetValue()
    {
      // Wraps the raw inner text; no conversion to numbers or other types happens here.
      return new Err<object>(Value);
    }

    public override string ToString()
    {
      return $"Field Name: {Name}, Value: {Value}";
    }
  }

  public class BlocklyValue : BlocklyBlockChild
  {
    public BlocklyBlock ActiveBlock;

    /// <summary>
    /// Leaves Name and ActiveBlock null; SetActive can attach a block later.
    /// </summary>
    public BlocklyValue(BlocklyTree tree, BlocklyBase parent) : base(tree, parent, 0)
    {
    }

    public BlocklyValue(BlocklyTree tree, BlocklyBase parent, XmlNode node) : base(tree, parent, 0)
    {
      Name = node.Attribute("name")?.Value;
      // A block element is preferred over a shadow; otherwise the first child element is used. With none, a null node is passed
      // on.
      XmlNode blockNode = node.Elements().FirstOrDefault(e => e.Name == "block") ?? node.Elements().FirstOrDefault();
      // CreateBlockFrom receives this input as the parent and no previous sibling.
      ActiveBlock = BlocklyTree.CreateBlockFrom(blockNode, this, null, Tree);
    }

    public override BlocklyBlock GetBlock()
    {
      return ActiveBlock;
    }

    public override IEnumerable<BlocklyBase> GetChildren()
    {
      // Yields ActiveBlock even when it is null, so the sequence always has exactly one item.
      yield return ActiveBlock;
    }

    public override Err<object> GetValue()
    {
      if (ActiveBlock == null)
        return new Err<object>(null, false, null);

      return ActiveBlock.GetValue();
    }

    public override string ToString()
    {
      return $"Value Name: {Name}, Active: {ActiveBlock}";
    }


    public void SetActive(BlocklyBlock block)
    {
      // Clearing the old block's Parent first stops it from still pointing at this input after it
      // is replaced.
      if (ActiveBlock != null)
        ActiveBlock.Parent = null;

      ActiveBlock = block;

      if (block != null)
        block.Parent = this;
    }
  }

  public class BlocklyStatement : BlocklyValue
  {
    /// <summary>
    /// Parses exactly like a value input; only ToString differs.
    /// </summary>
    public BlocklyStatement(BlocklyTree tree, BlocklyBase parent, XmlNode node) : base(tree, parent, node)
    {
    }

    public override string ToString()
    {
      return $"Statement Name: {Name}, Active: {ActiveBlock}";
    }
  }
}
