/*
 * Holds a colour tint with a separate opacity for a UV material and exposes it through IUVGetTint.
 * TryCalculateValues parses the colour and the alpha, folds the alpha into the colour's A channel,
 * and passes its input on. GetValue refreshes the fields that way and returns the block, and Get
 * then returns the combined colour.
 */
using System;
using CodeModel.Blockly.Models.Compose;
using Microsoft.Xna.Framework;
using SandboxLib.Foundations;

namespace CodeModel.Blockly.Models
{
    public class UVMaterialTintBlock : BlocklyBlock, IUVGetTint
    {
        public Color tint;
        /// <summary>
        /// Opacity as a fraction, so 1 gives A = 255.
        /// </summary>
        public float alpha;

        public UVMaterialTintBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, System.Xml.XmlNode node) : base(tree, parent, prevSibling, node)
        {
        }

        public override bool TryCalculateValues(object prevData)
        {
            foreach (var field in Fields)
            {
                var fValue = field.GetValue();
                if (!fValue.Success)
                    return FailurePoint_NoMsg();
                switch (field.Name)
                {
                    case "tint":
                        if (!ParseColour(fValue.Result, out tint))
                            return FailurePoint(ErrorType.InvalidColour);
                        break;
                    case "alpha":
                        if (!ParseFloat(fValue.Result, out alpha))
                            return FailurePoint(ErrorType.NaN);
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }

            // Runs after the loop, so alpha replaces any alpha in the parsed colour whatever the
            // field order. The cast truncates: alpha 0.5 gives 127.5, which becomes A = 127.
            tint.A = (byte)(alpha * 255);

            if (NextSibling != null)
                NextSibling.TryCalculateValues(prevData);

            return true;
        }

        public override Err<object> GetValue()
        {
            // Parse failures are not reported here; the block is returned as it is.
            TryCalculateValues(null);
            return new Err<object>(this);
        }

        public Color Get()
        {
            return tint;
        }
    }
}
