/*
 * Block that passes null for its parent and previous sibling, always succeeds without doing any
 * work, and yields a null value under a fixed name.
 */
using System;
using System.Xml;
using SandboxLib.Foundations;

namespace CodeModel.Blockly.Models
{
	public class BreakExecutionBlock : BlocklyBlock, IBlockVariable
	{
        public String Name { get; set; } = "BreakExecutionBlock";

        public BreakExecutionBlock(BlocklyTree tree, BlocklyBase parent, XmlNode node)
            : base(tree, null, null, node, 0)
		{
		}

		public override bool TryCalculateValues(Object prevData)
		{
			return true;
		}

        public override Err<Object> GetValue()
        {
			return new Err<Object>(null);
        }
    }
}
