/*
 * Moves a texture transform or a quad in the X-Y plane. TryCalculateValues parses both offsets and
 * applies them to the incoming data. For a texture transform they are added to its translation;
 * for a quad a translation matrix is multiplied into its world matrix. Any other data is forwarded
 * unchanged to the next block. Execute adds the same offset to the top flatten step of the shared
 * container and continues the operation chain.
 */
using System;
using System.Collections.Generic;
using CodeModel.Blockly.Models.Compose;
using SandboxLib.Foundations;
using SandboxLib.Shapes;
using SandboxLib.Shapes._3D;
using Microsoft.Xna.Framework;
using SandboxLib.MathSpace;
using Microsoft.Xna.Framework.Graphics;

namespace CodeModel.Blockly.Models
{
    public class UVTranslate : BlocklyBlock, IUVOperationBlock
    {
        /// <summary>
        /// Offsets along X and Y; the Z offset is always 0.
        /// </summary>
        public float translateX, translateY;

        public UVTranslate(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, System.Xml.XmlNode node) : base(tree, parent, prevSibling, node)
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
                    case "translateX":
                        if (!ParseFloat(fValue.Result, out translateX))
                            return FailurePoint(ErrorType.NaN);
                        break;
                    case "translateY":
                        if (!ParseFloat(fValue.Result, out translateY))
                            return FailurePoint(ErrorType.NaN);
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }

            bool hasNextSibling = NextSibling != null;

            if (prevData is TextureTransform tt)
            {
                // Added directly to the translation: a translation of (0.5, 0.5, 0) with offsets
                // (0.25, -0.5) becomes (0.75, 0, 0).
                Vector3 translate = new Vector3(translateX, translateY, 0);
                var ret = tt;
                ret.Transform.translation += translate;
                if (NextSibling != null)
                    NextSibling.TryCalculateValues(ret);
            }
            else if (prevData is Quad quad)
            {
                // Post-multiplied, so the shift is applied after the quad's existing world
                // transform.
                Matrix translateMat = Matrix.CreateTranslation(translateX, translateY, 0);
                var ret = quad;
                ret.World *= translateMat;

                if (hasNextSibling)
                    NextSibling.TryCalculateValues(ret);
            }
            else if (NextSibling != null)
                NextSibling.TryCalculateValues(prevData);

            return true;
        }

        public override Err<object> GetValue()
        {
            return new Err<object>(null);
        }

        public void Execute(UVLayoutExecutionStepsContainer state, string islandNamesPrefix, ComposeRuntimeLayer rootLayer, bool inReuseMode, HashSet<UVLayoutBlock> processed)
        {
            if (state.currentFlattenStep.Count > 0)
                state.currentFlattenStep.Peek().Transform.translation += new Vector3(translateX, translateY, 0);

            state.prevOperation = this;
            if (NextSibling is IUVOperationBlock nextOp)
                nextOp.Execute(state, islandNamesPrefix, rootLayer, inReuseMode, processed);
        }

        public enum PositionSelector
        {
            StartPoint,
            Center,
            EndPoint
        }
    }
}
