/*
 * Starts a new row or column in a grid-style UV layout. TryCalculateValues reads the offsets and
 * the row/column option, then forwards its input unchanged. Outside reuse mode, Execute records
 * the grid change in the shared step container. It then passes control to the next operation
 * block.
 */
using System;
using System.Collections.Generic;
using CodeModel.Blockly.Models.Compose;
using SandboxLib.Foundations;
using SandboxLib.Shapes;
using Microsoft.Xna.Framework;
using SandboxLib.MathSpace;
using Microsoft.Xna.Framework.Graphics;

namespace CodeModel.Blockly.Models
{
    public class UVLayoutNewGridColRowBlock : BlocklyBlock, IUVOperationBlock
    {
        /// <summary>
        /// Offsets handed to AddGridRowStep when a row is started.
        /// </summary>
        public float dx, dy;
        /// <summary>
        /// True when the option field reads "col" in any letter case; any other option text means a
        /// new row.
        /// </summary>
        public bool addCol;

        /// <summary>
        /// Unlike the transform blocks, this leaves ChangesRequireModelRefill at the base class
        /// setting.
        /// </summary>
        public UVLayoutNewGridColRowBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, System.Xml.XmlNode node) : base(tree, parent, prevSibling, node)
        {
        }

        public override bool TryCalculateValues(object prevData)
        {
            if (prevData == null)
                return FailurePoint_NoMsg();

            foreach (var field in Fields)
            {
                var fValue = field.GetValue();
                if (!fValue.Success)
                    return FailurePoint_NoMsg();
                switch (field.Name)
                {
                    case "dx":
                        if (!ParseFloat(fValue.Result, out dx))
                            return FailurePoint(ErrorType.NaN);
                        break;
                    case "dy":
                        if (!ParseFloat(fValue.Result, out dy))
                            return FailurePoint(ErrorType.NaN);
                        break;
                    case "option":
                        addCol = ((string)fValue.Result).ToLower() == "col";
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }

            if (NextSibling != null)
                NextSibling.TryCalculateValues(prevData);

            return true;
        }

        public override Err<object> GetValue()
        {
            return new Err<object>(null);
        }

        public void Execute(UVLayoutExecutionStepsContainer state, string islandNamesPrefix, ComposeRuntimeLayer rootLayer, bool inReuseMode, HashSet<UVLayoutBlock> processed)
        {
            // In reuse mode no step is added and no flag is set; only prevOperation is updated and
            // the chain continues.
            if (!inReuseMode)
            {
                if (addCol)
                {
                    // A column adds no step of its own; it only sets the container's flag to add a
                    // flatten step on the next get.
                    state.AddFlattenStepOnNextGet = true;
                }
                else
                {
                    // The row step goes into Steps before the flag is set, so a flatten step added
                    // later lands after it.
                    state.Steps.Add(new AddGridRowStep(dx, dy));
                    state.AddFlattenStepOnNextGet = true;
                }
            }

            state.prevOperation = this;
            if (NextSibling is IUVOperationBlock nextOp)
                nextOp.Execute(state, islandNamesPrefix, rootLayer, inReuseMode, processed);
        }
    }
}
