/*
 * Lets a composition layer use another composition, named by its layerName field, as its source.
 * TryCalculateValues reads the name, tag, base-pattern selector and boolean operation, then
 * resolves the name to a ComposeVarBlock. GetValue recalculates and hands the block itself to the
 * enclosing ComposeLayerBlock as its IComposeGetLayer. GetBlock exposes the resolved composition,
 * which ComposeVarBlock uses to detect recursive references.
 */
using static CodeModel.Blockly.BProject;
using CodeModel.Blockly.Models._3d;
using CodeModel.Blockly.Models.Compose;
using SandboxLib.Foundations;
using System;
using System.Linq;
using System.Xml;

namespace CodeModel.Blockly.Models
{
    public class ComposeRHSComposeVarBlock : BlocklyBlock, IComposeGetLayer
    {
        public ComposeVarBlock compose;
        public string basePatternSelector;
        private string composeName;
        private string tagName;
        public BooleanOp booleanOp;

        public ComposeRHSComposeVarBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
            : base(tree, parent, prevSibling, node, 1)
        {
        }

        public override bool TryCalculateValues(object prevData)
        {
            // Get input
            this.composeName = null;
            this.basePatternSelector = null;
            foreach (var field in Fields)
            {
                var result = field.GetValue();
                if (!result.Success)
                    return FailurePoint_NoMsg();

                switch (field.Name)
                {
                    case "layerName":
                        this.composeName = (string)result.Result;
                        break;

                    case "basePatternSelector":
                        // Stored lower-cased; a null value stays null through the ?. call.
                        this.basePatternSelector = ((string)result.Result)?.ToLower();
                        break;

                    case "tagName":
                        this.tagName = (string)result.Result;
                        break;

                    case "booleanOp":
                        // Shares the pattern block's parser, so unknown or missing text becomes
                        // BooleanOp.None.
                        this.booleanOp = ComposeRHSPatternVarBlock.ParseBooleanOp((string)result.Result);
                        break;

                    default:
                        throw new NotSupportedException();
                }
            }
            // Lookup variable
            this.compose = AddOrUpdateVariable<ComposeVarBlock>(0, this.composeName);
            if (this.compose == null)
                return WarningPoint("Compose block not found", "Check block exists");

            if (NextSibling != null)
                NextSibling.TryCalculateValues(prevData);

            return true;
        }

        public override Err<object> GetValue()
        {
            TryCalculateValues(null);
            return new Err<object>(this);
        }

        public BlocklyBlock GetBlock()
        {
            return this.compose;
        }

        public string GetTagName()
        {
            // An empty tag falls back to the composition name. For example, tag "" with
            // composition name "Arm" gives "Arm".
            if (!string.IsNullOrEmpty(this.tagName))
                return this.tagName;
            return this.composeName;
        }

        public BooleanOp GetBooleanOp()
        {
            return this.booleanOp;
        }
    }
}
