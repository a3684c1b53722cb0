/*
 * A transform block that moves a position by a distance along chosen axes, then hands on to the
 * next transform in its right-hand chain. TryCalculateValues reads the direction letters, the
 * length and an optional right-hand transform. GetOffset turns them into a vector.
 * SetMarkerPosition adds it to a marker position, and SetTransform adds it to an SRT translation.
 * Each then passes the result to rhs, so chained offsets add up.
 */
using CodeModel.Blockly.Models.Compose;
using Microsoft.Xna.Framework;
using SandboxLib;
using Sandbox.Visualisation;
using System;
using System.Xml;

namespace CodeModel.Blockly.Models
{
    public class TransformRHSOffsetBlock : TransformBaseBlock, ITransform
    {
        private string dirCommand;
        private float distance;
        private ITransform rhs;

        public TransformRHSOffsetBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
            : base(tree, parent, prevSibling, node, 0)
        {
        }

        public override bool TryCalculateValues(object prevData)
        {
            // Reset so a field missing on this run does not keep an earlier value.
            dirCommand = null;
            distance = 0;
            rhs = null;

            foreach (var f in Fields)
            {
                var fieldResult = f.GetValue();
                if (!fieldResult.Success)
                    return FailurePoint_NoMsg();

                switch (f.Name)
                {
                    case "dir":
                        dirCommand = (string)fieldResult.Result; break;
                    case "length":
                        if (!ParseFloat(fieldResult.Result, out distance))
                            return FailurePoint(ErrorType.NaN);
                        break;
                    case "rhs":
                        // A non-transform value is ignored, which ends the chain at this block.
                        if (fieldResult.Result is ITransform)
                            rhs = (ITransform)fieldResult.Result;
                        break;
                    default: throw new NotSupportedException();
                }
            }

            if (NextSibling != null)
                NextSibling.TryCalculateValues(prevData);

            return true;
        }

        public override SandboxLib.Foundations.Err<object> GetValue()
        {
            // A field that fails leaves the block unusable, so the parent gets a failure.
            if (!TryCalculateValues(null))
                return new SandboxLib.Foundations.Err<object>(null, false);

            return new SandboxLib.Foundations.Err<object>(this);
        }

        public Vector3 GetOffset()
        {
            Vector3 offset = Vector3.Zero;

            // dirCommand is null until a dir field has been parsed; that gives no offset.
            string dirLower = (dirCommand ?? string.Empty).ToLower();
            // Each of x, y or z, in either case, sets that axis to 1, and other characters are
            // ignored. Repeats add nothing, and the vector is not normalized: "XZ" with length 2
            // gives (2, 0, 2).
            for (int i = 0; i < dirLower.Length; i++)
            {
                switch (dirLower[i])
                {
                    case ('x'):
                        offset.X = 1;
                        break;
                    case ('y'):
                        offset.Y = 1;
                        break;
                    case ('z'):
                        offset.Z = 1;
                        break;
                }
            }

            Vector3 moveAmt = offset * distance;

            // A NaN in the result gives no offset, so the position is left unchanged.
            if (!moveAmt.IsNaN())
                return moveAmt;

            return Vector3.Zero;
        }

        public void SetMarkerPosition(PatternInstance layerInstance, ref SandboxLib.MathSpace.ModelLocalVec3 curPosition, MethodVisualisationPoint vis = null)
        {
            Vector3 offset = GetOffset();
            curPosition.value += offset;

            // Chained transforms add their own offsets to the same position in turn.
            if (rhs != null)
                rhs.SetMarkerPosition(layerInstance, ref curPosition);
        }

        public void SetTransform(SandboxLib.MathSpace.SRTContainer transform, PatternLayer currentLayer)
        {
            Vector3 transllation = GetOffset();
            transform.Transform.translation += transllation;

            if (rhs != null)
                rhs.SetTransform(transform, currentLayer);
        }

        /// <summary>
        /// Exposes the next transform so callers can walk the chain.
        /// </summary>
        public ITransform GetRHS()
        {
            return rhs;
        }
    }
}
