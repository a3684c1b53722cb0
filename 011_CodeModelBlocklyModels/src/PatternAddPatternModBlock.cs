/*
 * Turns a statement block into a modification entry on an enclosing add-process item.
 * TryCalculateValues expects the AddProcessProcessItem passed down by the parent process block. It
 * reads the marker, line and right-hand curve fields and appends an AddProcessModItem to that
 * item's mods list. It then passes the same item on to the next sibling, so a chain of these
 * blocks all add to one list. InsertRightConnection lets a curve block be attached at the "rhs"
 * input.
 */
using CodeModel.Blockly.Models.Compose;
using Microsoft.Xna.Framework;
using SandboxLib;
using SandboxLib.Foundations;
using System;
using System.Xml;

namespace CodeModel.Blockly.Models
{
    public class PatternAddPatternModBlock : BlocklyBlock, IHasRightConnection
    {
        public PatternAddPatternModBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
            : base(tree, parent, prevSibling, node)
        {
        }

        public override bool TryCalculateValues(object prevData)
        {
            // prevData must be the add-process item from the parent body; anything else, including
            // null, stops with a warning and nothing is added.
            AddProcessProcessItem processParent = prevData as AddProcessProcessItem;
            if (processParent == null)
                return WarningPoint_NoMsg();

            string markerName = null;
            string command = null;
            string curveName = null;
            IHasCurve curveSource = null;

            foreach (var f in Fields)
            {
                var fieldResult = f.GetValue();
                if (!fieldResult.Success)
                    return FailurePoint_NoMsg();

                switch (f.Name)
                {
                    case "markerName": markerName = (string)fieldResult.Result; break;
                    case "line": command = (string)fieldResult.Result; break;
                    case "rhs":
                        // A right-hand value that does not provide a curve leaves curveSource
                        // unset, which produces the warning below.
                        if (fieldResult.Result is IHasCurve)
                            curveSource = (IHasCurve)fieldResult.Result;
                        break;
                    default: throw new NotSupportedException();
                }
            }

            if (curveSource == null)
                return WarningPoint("No curve specified", "Attach a [Curve] block to the right hand side connection");

            AddProcessModItem item = new AddProcessModItem(command, markerName, curveName, curveSource);
            processParent.mods.Add(item);

            // The sibling receives the same prevData, so every block in the chain appends to the
            // same mods list, in chain order.
            if (NextSibling != null)
                NextSibling.TryCalculateValues(prevData);

            return true;
        }

        /// <summary>
        /// Always a failed result with no value; this block is only evaluated as a statement.
        /// </summary>
        public override SandboxLib.Foundations.Err<object> GetValue()
        {
            return new Err<object>(null, false);
        }

        public void InsertRightConnection(BlocklyBlock block)
        {
            InsertValueChild("rhs", block);
        }
    }
}
