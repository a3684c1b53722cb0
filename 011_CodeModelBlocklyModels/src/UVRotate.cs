/*
 * Rotates a texture transform or a quad around the Z axis by a number of degrees.
 * TryCalculateValues parses the angle, applies it to the incoming data, and hands the rotated data
 * to the next block; data of any other type is forwarded unchanged. Execute applies the same
 * rotation to the flatten step on top of the shared container's stack and continues the operation
 * chain.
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
    public class UVRotate : BlocklyBlock, IUVOperationBlock
    {
        /// <summary>
        /// Angle in degrees, converted to radians where it is used; GetValue returns it as the
        /// block's value.
        /// </summary>
        public float degrees;

        public UVRotate(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, System.Xml.XmlNode node) : base(tree, parent, prevSibling, node)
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
                    case "rotateDegrees":
                        if (!ParseFloat(fValue.Result, out degrees))
                            return FailurePoint(ErrorType.NaN);
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }

            // The rotation is about +Z; for example, 90 degrees becomes about 1.5708 radians.
            var quat = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathHelper.ToRadians(degrees));
            if (prevData is TextureTransform tt)
            {
                // Multiplying composes this rotation with the transform's existing rotation.
                tt.Transform.rotation *= quat;
                if (NextSibling != null)
                    NextSibling.TryCalculateValues(tt);
            }
            else if (prevData is Quad quad)
            {
                // Applied after the quad's current world matrix.
                quad.World *= Matrix.CreateFromQuaternion(quat);
                if (NextSibling != null)
                    NextSibling.TryCalculateValues(quad);
            }
            else if (NextSibling != null)
                NextSibling.TryCalculateValues(prevData);

            return true;
        }

        public override Err<object> GetValue()
        {
            return new Err<object>(degrees);
        }

        public void Execute(UVLayoutExecutionStepsContainer state, string islandNamesPrefix, ComposeRuntimeLayer rootLayer, bool inReuseMode, HashSet<UVLayoutBlock> processed)
        {
            // With no flatten step on the stack the rotation changes nothing, and only the chain
            // moves on.
            if (state.currentFlattenStep.Count > 0)
                state.currentFlattenStep.Peek().Transform.rotation *= Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathHelper.ToRadians(degrees));

            state.prevOperation = this;
            if (NextSibling is IUVOperationBlock nextOp)
                nextOp.Execute(state, islandNamesPrefix, rootLayer, inReuseMode, processed);
        }
    }
}
