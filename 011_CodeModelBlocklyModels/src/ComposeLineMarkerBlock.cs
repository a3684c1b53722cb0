/*
 * Places a point along a curve of a pattern. Its fields choose a curve by option and index, and a
 * marker on that curve. SetMarkerPosition adds the resulting offset to a running position. Marker
 * blocks chain through their rhs input: each block adds its own offset and then hands the same
 * position on, so the whole chain sums. GetValue recalculates and returns the block itself, which
 * is how a layer's target or source input receives it as an ITransform.
 */
using static CodeModel.Blockly.BProject;
using CodeModel.Blockly.Models._3d;
using CodeModel.Blockly.Models.Blocks;
using CodeModel.Blockly.Models.Compose;
using Sandbox.Visualisation;
using SandboxLib.Foundations;
using SandboxLib.MathSpace;
using System;
using System.Xml;

namespace CodeModel.Blockly.Models
{
    public class ComposeLineMarkerBlock : MarkerBaseBlock, ITransform, IHasRightConnection
    {
        public string lineMarkerName;
        public string curveOption;
        public int curveIndex;
        public ITransform rhs;

        public ComposeLineMarkerBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
            : base(tree, parent, prevSibling, node, 0)
        {
        }

        public override bool TryCalculateValues(object prevData)
        {
            // Get input
            this.lineMarkerName = null;
            this.curveOption = null;
            this.curveIndex = 0;
            this.rhs = null;
            foreach (var field in Fields)
            {
                var result = field.GetValue();
                if (!result.Success)
                    return FailurePoint_NoMsg();

                switch (field.Name)
                {
                    case "marker":
                        this.lineMarkerName = (string)result.Result;
                        break;

                    case "curve":
                        this.curveOption = (string)result.Result;
                        break;

                    case "curveIndex":
                        // A non-integer index fails the block with a NaN error and leaves the
                        // remaining fields unread.
                        if (!ParseInt(result.Result, out this.curveIndex))
                            return FailurePoint(ErrorType.NaN);
                        break;

                    case "rhs":
                        if (result.Result is ITransform)
                            this.rhs = (ITransform)result.Result;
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
            // Recalculates first so that the returned block carries fields matching the current
            // inputs.
            TryCalculateValues(null);
            return new Err<object>(this);
        }

        public void SetMarkerPosition(PatternInstance layerInstance, ref ModelLocalVec3 curPosition, MethodVisualisationPoint vis = null)
        {
            if (layerInstance == null)
                return;

            SetCurveProcessItem curveItem;
            var line = GetLine(layerInstance.pattern, this.curveOption, this.curveIndex, out curveItem);
            if (line != null)
            {
                if (vis != null)
                    VisLine(vis, line);

                // A marker name that yields no position falls back to Vector3.Zero, which is still
                // run through both commands.
                var p = line.GetMarkerPosition(this, this.lineMarkerName) ?? Microsoft.Xna.Framework.Vector3.Zero;
                // The point goes through the curve's own command, then through the command of the
                // SetCurve item that produced the curve. For example, if the marker is at (1,0,0),
                // the curve command adds (0,0,2) and the item command adds (3,0,0), then (4,0,2)
                // is added to curPosition.
                var curvePos = line.Command.Process(p);
                var finalPos = curveItem.command.Process(curvePos);
                curPosition.value += finalPos;
            }

            // The rhs chain runs even when no curve matched, so later markers still contribute.
            if (this.rhs != null)
                this.rhs.SetMarkerPosition(layerInstance, ref curPosition);
        }

        private void VisLine(MethodVisualisationPoint vis, RouteCurve line)
        {
        }

        /// <summary>
        /// lineIndex counts from zero, and only over SetCurveProcessItem entries whose option
        /// equals curveOption. With items [x, y, x] and option x, index 1 picks the third item.
        /// When nothing matches, the method returns null and sets curveItem to null. A fresh run
        /// context over a new PatternInstance is built on every call for GetCurve.
        /// </summary>
        public static RouteCurve GetLine(PatternProcess process, string curveOption, int lineIndex, out SetCurveProcessItem curveItem)
        {
            var runContext = new PatternRunContext(new PatternInstance(process));
            var index = 0;
            for (int j = 0; j < process.Items.Count; j++)
            {
                if (process.Items[j] is SetCurveProcessItem)
                {
                    var item = (process.Items[j] as SetCurveProcessItem);
                    if (curveOption == item.option)
                    {
                        if (index == lineIndex)
                        {
                            curveItem = item;
                            return item.GetCurve(runContext);
                        }
                        index++;
                    }
                }
            }
            curveItem = null;
            return null;
        }

        public void SetTransform(SRTContainer transform, PatternLayer currentLayer)
        {
        }

        public ITransform GetRHS()
        {
            return this.rhs;
        }

        public void InsertRightConnection(BlocklyBlock block)
        {
            // Right-side connections go into the rhs input, which extends the marker chain.
            InsertValueChild("rhs", block);
        }
    }
}
