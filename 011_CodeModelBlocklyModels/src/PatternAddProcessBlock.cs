/*
 * Adds a named process to a PatternProcess and evaluates the blocks nested in its body against it.
 * The process name is resolved through variable slot 0 (the base constructor is given a count of
 * 1) to a PatternExtrudeProcessVarBlock. That block's process is wrapped in an
 * AddProcessProcessItem and appended to the parent's Items. The body's active block then receives
 * that item as prevData, which is the type PatternAddPatternModBlock expects. The next sibling
 * receives the original PatternProcess instead.
 */
using SandboxLib;
using SandboxLib.Foundations;
using System;
using System.Xml;

namespace CodeModel.Blockly.Models
{
    public class PatternAddProcessBlock : BlocklyBlock
    {
        public PatternAddProcessBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
            : base(tree, parent, prevSibling, node, 1)
        {
        }

        public override bool TryCalculateValues(object prevData)
        {
            PatternProcess processParent = prevData as PatternProcess;
            if (processParent == null)
                return WarningPoint_NoMsg();

            string name = null;
            BlocklyStatement body = null;

            foreach (var f in Fields)
            {
                // The body is a statement input holding child blocks rather than a value, so it is
                // kept for later and not evaluated with the other fields.
                if(f.Name == "body")
                    body = f as BlocklyStatement;
                else
                {
                    var fieldResult = f.GetValue();
                    if (!fieldResult.Success)
                        return FailurePoint_NoMsg();

                    switch (f.Name)
                    {
                        case "processName":
                            name = (string)fieldResult.Result;
                            break;
                        default: throw new NotSupportedException();
                    }
                }
            }

            var processRef = this.AddOrUpdateVariable<PatternExtrudeProcessVarBlock>(0, name);
            // A null result means the name matched no process; this is reported as a
            // pattern-not-found warning and nothing is added.
            if (processRef == null)
                return WarningPoint(ErrorType.PatternNotFound);

            AddProcessProcessItem addProcItem = new AddProcessProcessItem(processRef.process);
            processParent.Items.Add(addProcItem);

            if (body != null)
            {
                // Only the active block is called here; the rest of the body chain runs because
                // each block calls its own next sibling.
                var childBlock = body.ActiveBlock;
                if (childBlock != null)
                    childBlock.TryCalculateValues(addProcItem);
            }

            if (NextSibling != null)
                NextSibling.TryCalculateValues(prevData);

            return true;
        }

        public override SandboxLib.Foundations.Err<object> GetValue()
        {
            return new Err<object>(null, false);
        }
    }
}
