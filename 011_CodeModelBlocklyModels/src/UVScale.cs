/*
 * Scales a texture transform or a quad, both during the value pass and as a UV layout operation.
 * The scale factor keeps whatever type its field produced, and Matrix.CreateScale is bound to a
 * matching overload at runtime. TryCalculateValues multiplies that matrix into the incoming data
 * and forwards the result. Execute multiplies it into the top flatten step of the shared container
 * and continues the chain.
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
    public class UVScale : BlocklyBlock, IUVOperationBlock
    {
        /// <summary>
        /// Dynamic, so either a single number or a vector can drive CreateScale: 2 doubles every
        /// axis, while a Vector3 of (2, 1, 1) stretches only X. A value that matches no overload
        /// throws a runtime binder exception.
        /// </summary>
        public dynamic scaleFactor;

        public UVScale(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, System.Xml.XmlNode node) : base(tree, parent, prevSibling, node)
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
                    case "scaleFactor":
                        scaleFactor = fValue.Result;
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }

            // Built before the type test, so a binder error occurs even for data that would only
            // be forwarded.
            dynamic scaleResult = Matrix.CreateScale(scaleFactor);

            if (prevData is TextureTransform tt)
            {
                TextureTransform ret = tt;
                ret.Transform *= scaleResult;
                if (NextSibling != null)
                    NextSibling.TryCalculateValues(ret);
            }
            else if (prevData is Quad quad)
            {
                Quad ret = quad;
                ret.World *= scaleResult;
                if (NextSibling != null)
                    NextSibling.TryCalculateValues(ret);
            }
            else if (NextSibling != null)
                NextSibling.TryCalculateValues(prevData);

            return true;
        }

        public override Err<object> GetValue()
        {
            // Returns the raw field value, not the matrix.
            return new Err<object>(scaleFactor);
        }

        public void Execute(UVLayoutExecutionStepsContainer state, string islandNamesPrefix, ComposeRuntimeLayer rootLayer, bool inReuseMode, HashSet<UVLayoutBlock> processed)
        {
            if (state.currentFlattenStep.Count > 0)
            {
                var topFlatten = state.currentFlattenStep.Peek();
                // Post-multiplied, so the scale follows the step's existing transform; with an
                // empty stack nothing is scaled.
                topFlatten.Transform = topFlatten.Transform * Matrix.CreateScale(scaleFactor);
            }

            state.prevOperation = this;
            if (NextSibling is IUVOperationBlock nextOp)
                nextOp.Execute(state, islandNamesPrefix, rootLayer, inReuseMode, processed);
        }
    }
}
