/*
 * Lets a composition layer use an extruded pattern, named by its layerName field, as its source.
 * It reads the name, tag and boolean operation, then resolves the name to a
 * PatternExtrudeProcessVarBlock. GetValue returns the block itself, so the enclosing
 * ComposeLayerBlock receives it as an IComposeGetLayer. GetBasePattern exposes the resolved
 * pattern's process.
 */
using static CodeModel.Blockly.BProject;
using CodeModel.Blockly.Models._3d;
using CodeModel.Blockly.Models.Compose;
using SandboxLib.Foundations;
using System;
using System.Xml;

namespace CodeModel.Blockly.Models
{
    public class ComposeRHSPatternVarBlock : BlocklyBlock, IComposeGetLayer
    {
        public PatternExtrudeProcessVarBlock process;
        public string processName;
        public string tag;
        public BooleanOp booleanOp;

        public ComposeRHSPatternVarBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
            : base(tree, parent, prevSibling, node, 1)
        {
        }

        public override bool TryCalculateValues(object prevData)
        {
            // Get input
            this.processName = null;
            this.tag = null;
            foreach (var field in Fields)
            {
                var result = field.GetValue();
                if (!result.Success)
                    return FailurePoint_NoMsg();

                switch (field.Name)
                {
                    case "layerName":
                        this.processName = (string)result.Result;
                        break;

                    case "tagName":
                        this.tag = (string)result.Result;
                        break;

                    case "booleanOp":
                        this.booleanOp = ParseBooleanOp((string)result.Result);
                        break;

                    default:
                        throw new NotSupportedException();
                }
            }

            // Resolved after all fields are read. A missing pattern warns with PatternNotFound,
            // and the following siblings are not recalculated.
            this.process = AddOrUpdateVariable<PatternExtrudeProcessVarBlock>(0, this.processName);
            if (this.process == null)
                return WarningPoint(ErrorType.PatternNotFound);

            if (NextSibling != null)
                NextSibling.TryCalculateValues(prevData);

            return true;
        }

        /// <summary>
        /// Matches without regard to letter case. Null and unrecognised text both give None; for
        /// example, "Subtract" gives Subtract and "xor" gives None.
        /// </summary>
        public static BooleanOp ParseBooleanOp(string result)
        {
            switch (result?.ToLower())
            {
                case "add":
                    return BooleanOp.Add;

                case "subtract":
                    return BooleanOp.Subtract;

                case "combine":
                    return BooleanOp.Combine;

                default:
                    return BooleanOp.None;
            }
        }

        public override Err<object> GetValue()
        {
            TryCalculateValues(null);
            return new Err<object>(this);
        }

        public BlocklyBlock GetBlock()
        {
            return this.process;
        }

        public string GetTagName()
        {
            // Unlike the composition source, there is no fallback here: an unset tag returns null.
            return this.tag;
        }

        public PatternProcess GetBasePattern()
        {
            // Null when the pattern lookup failed.
            return this.process?.process;
        }

        public BooleanOp GetBooleanOp()
        {
            return this.booleanOp;
        }
    }
}
