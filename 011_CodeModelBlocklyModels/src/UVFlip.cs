/*
 * Mirrors a texture transform or a quad by scaling one axis by minus one, as one step in a chain
 * of blocks. TryCalculateValues reads the flip option and picks the scale vector. It applies that
 * vector to the incoming data and hands the result to the next sibling block. The class has no
 * Execute, so it takes part only in the value pass.
 */
using System;
using CodeModel.Blockly.Models.Compose;
using SandboxLib.Foundations;
using SandboxLib.Shapes;
using SandboxLib.Shapes._3D;
using Microsoft.Xna.Framework;
using SandboxLib.MathSpace;
using Microsoft.Xna.Framework.Graphics;

namespace CodeModel.Blockly.Models
{
    public class UVFlip : BlocklyBlock
    {
        /// <summary>
        /// Set on each successful TryCalculateValues; if the flipOption field is not among Fields,
        /// it keeps its earlier value.
        /// </summary>
        public FlipOption flipOption;

        public UVFlip(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, System.Xml.XmlNode node) : base(tree, parent, prevSibling, node)
        {
            ChangesRequireModelRefill = false;
        }

        public override bool TryCalculateValues(object prevData)
        {
            // Null input fails the block without a message, before any field is read.
            if (prevData == null)
                return FailurePoint_NoMsg();

            foreach (var field in Fields)
            {
                var fValue = field.GetValue();
                if (!fValue.Success)
                    return FailurePoint_NoMsg();
                switch (field.Name)
                {
                    case "flipOption":
                        // Case-insensitive, so "Horizontal" and "HORIZONTAL" both give Horizontal;
                        // any other text gives Vertical.
                        flipOption = ((string)fValue.Result).ToLower() == "horizontal" ? FlipOption.Horizontal : FlipOption.Vertical;
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }

            bool hasNextSibling = NextSibling != null;
            Vector3 scaleFactor;
            // Horizontal negates Y, so a point (0.25, 0.5, 0) becomes (0.25, -0.5, 0). Vertical
            // negates X instead, and Z stays at 1 in both cases.
            switch (flipOption)
            {
                case FlipOption.Horizontal:
                    scaleFactor = new Vector3(1, -1, 1);
                    break;
                case FlipOption.Vertical:
                    scaleFactor = new Vector3(-1, 1, 1);
                    break;
                default:
                    throw new NotImplementedException();
            }

            if (prevData is TextureTransform tt)
            {
                TextureTransform ret = tt;
                ret.Transform.ScaleBy(scaleFactor);
                if (NextSibling != null)
                    NextSibling.TryCalculateValues(ret);
            }
            else
            {
                // Anything that is not a TextureTransform is cast to Quad, so any other non-null
                // type throws InvalidCastException here.
                Quad quad = (Quad)prevData;
                Quad ret = quad;
                // Post-multiplying applies the flip after the quad's existing world transform.
                ret.World *= Matrix.CreateScale(scaleFactor);
                
                if (hasNextSibling)
                    NextSibling.TryCalculateValues(ret);
            }

            // Returns true once its own fields parse; the next sibling's result does not change
            // it.
            return true;
        }

        public override Err<object> GetValue()
        {
            return new Err<object>(null);
        }

        public enum FlipOption
        {
            Horizontal,
            Vertical
        }
    }
}
