/*
 * Nests one UV layout inside another, offset by dx and dy. TryCalculateValues reads the variable
 * name and the offsets, resolves the named layout block into layoutToAdd, and forwards its input
 * unchanged. Execute runs the nested layout's own operation chain into a fresh step container
 * seeded with the parent's material names. It records the result as one AddUVLayoutStep in the
 * parent, copies material name changes back, and then continues the parent chain. The shared
 * processed set makes each nested layout generate at most once per run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CodeModel.Blockly.Models.Compose;
using SandboxLib;
using SandboxLib.Foundations;
using SandboxLib.Shapes;
using Microsoft.Xna.Framework;
using SandboxLib.MathSpace;
using Microsoft.Xna.Framework.Graphics;

namespace CodeModel.Blockly.Models
{
    public class UVLayoutAddLayoutBlock : BlocklyBlock, IUVOperationBlock
    {
        /// <summary>
        /// Variable name used to look up the layout block to nest.
        /// </summary>
        public string layoutVar;
        /// <summary>
        /// Offset of the nested layout within the parent, passed unchanged to AddUVLayoutStep.
        /// </summary>
        public float dx, dy;

        public UVLayoutBlock layoutToAdd;
        public UVLayoutAddLayoutBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, System.Xml.XmlNode node) : base(tree, parent, prevSibling, node, 1)
        {
            ChangesRequireModelRefill = false;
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
                    case "varName":
                        layoutVar = (string)fValue.Result;
                        break;
                    case "dx":
                        if (!ParseFloat(fValue.Result, out dx))
                            return FailurePoint(ErrorType.NaN);
                        break;
                    case "dy":
                        if (!ParseFloat(fValue.Result, out dy))
                            return FailurePoint(ErrorType.NaN);
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }

            // Resolved again on every value pass, so Execute uses whatever AddOrUpdateVariable
            // returned for layoutVar most recently.
            layoutToAdd = AddOrUpdateVariable<UVLayoutBlock>(0, layoutVar);

            // The input is forwarded unchanged, because adding a layout does not alter the data
            // flowing through the value chain.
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
            //Unless it was already generated somewhere else, add a new nested layout
            if (!inReuseMode && layoutToAdd != null && !processed.Contains(layoutToAdd))
            {
                //Get the first operation of this layout
                if (layoutToAdd.NextSibling is IUVOperationBlock nextOp)
                {
                    //Calculate the layout of the layout to add
                    var subState = new UVLayoutExecutionStepsContainer();
                    // Seeds the sub-state with the parent's material names so the nested layout
                    // starts from the names already in use.
                    foreach (var it in state.UsedMaterialNames)
                        subState.UsedMaterialNames.Add(it.Key, it.Value);
                    // Marked before recursing, so if a layout reaches itself again through nested
                    // adds, the check above skips it instead of recursing forever.
                    processed.Add(layoutToAdd);
                    // The nested chain builds its island names with the nested tree's global
                    // variable prefix, not the parent's prefix.
                    nextOp.Execute(subState, layoutToAdd.Tree.GlobalVarPrefix, rootLayer, inReuseMode, processed);

                    //Add as step for the parent layout
                    state.Steps.Add(new AddUVLayoutStep(layoutToAdd, subState, dx, dy));
                    //Update the material names, in case any were changed
                    foreach (var it in subState.UsedMaterialNames)
                        state.UsedMaterialNames.AddOrUpdate(it.Key, it.Value);
                }
            }

            // Set whether or not a layout was added, so the next operation sees this block as its
            // predecessor.
            state.prevOperation = this;
            if (NextSibling is IUVOperationBlock nextOp2)
                nextOp2.Execute(state, islandNamesPrefix, rootLayer, inReuseMode, processed);
        }
    }
}
