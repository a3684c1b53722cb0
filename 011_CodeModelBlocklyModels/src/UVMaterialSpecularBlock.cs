/*
 * Holds a specular intensity and tint for a UV material and exposes them through IUVGetSpecular.
 * TryCalculateValues parses both fields and passes its input on. GetValue reruns that parse with
 * null input and returns the block itself, so callers read the freshly parsed values through
 * GetIntensity and GetTint.
 */
using System;
using CodeModel.Blockly.Models.Compose;
using Microsoft.Xna.Framework;
using SandboxLib.Foundations;

namespace CodeModel.Blockly.Models
{
    public class UVMaterialSpecularBlock : BlocklyBlock, IUVGetSpecular
    {
        public float intensity;
        public Color tint;

        public UVMaterialSpecularBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, System.Xml.XmlNode node) : base(tree, parent, prevSibling, node)
        {
        }

        public override bool TryCalculateValues(object prevData)
        {
            // There is no null check on prevData, because GetValue calls this method with null to
            // refresh the fields.
            foreach (var field in Fields)
            {
                var fValue = field.GetValue();
                if (!fValue.Success)
                    return FailurePoint_NoMsg();
                switch (field.Name)
                {
                    case "intensity":
                        if (!ParseFloat(fValue.Result, out intensity))
                            return FailurePoint(ErrorType.NaN);
                        break;
                    case "tint":
                        if (!ParseColour(fValue.Result, out tint))
                            return FailurePoint(ErrorType.InvalidColour);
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
            // The parse result is not checked, so the block is returned even when a field failed,
            // holding whatever values the parse left behind.
            TryCalculateValues(null);
            return new Err<object>(this);
        }

        public float GetIntensity()
        {
            return intensity;
        }

        public Color GetTint()
        {
            return tint;
        }
    }
}
