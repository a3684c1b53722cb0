/*
 * Places a point on a surface of a pattern instance. lineIndex picks a surface group, lineMarker
 * picks a surface within that group, and surfaceMarker picks a marker on that surface. The
 * marker's position is added to a running position. Like the line marker, this block forwards the
 * position to its rhs block, so chained markers sum their offsets. GetValue recalculates and
 * returns the block itself as an ITransform. ParseLineMarker turns the line marker text into a
 * surface index and reports an error when the name cannot be resolved.
 */
using static CodeModel.Blockly.BProject;
using CodeModel.Blockly.Models._3d;
using CodeModel.Blockly.Models.Blocks;
using CodeModel.Blockly.Models.Compose;
using Microsoft.Xna.Framework;
using Sandbox.Visualisation;
using SandboxLib.Foundations;
using SandboxLib.MathSpace;
using System;
using System.Linq;
using System.Xml;

namespace CodeModel.Blockly.Models
{
    public class ComposeSurfaceMarkerBlock : MarkerBaseBlock, ITransform, IHasRightConnection
    {
        /// <summary>
        /// Zero-based index into layerInstance.SurfaceGroups. An out-of-range value adds nothing,
        /// but the rhs chain still runs.
        /// </summary>
        public int lineIndex;
        public string lineMarkerName;
        public string surfaceMarkerName;
        public ITransform rhs;

        public ComposeSurfaceMarkerBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
            : base(tree, parent, prevSibling, node, 0)
        {
        }

        public override bool TryCalculateValues(object prevData)
        {
            // Get input
            this.lineIndex = 0;
            this.lineMarkerName = null;
            this.surfaceMarkerName = null;
            this.rhs = null;
            foreach (var field in Fields)
            {
                var result = field.GetValue();
                if (!result.Success)
                    return FailurePoint_NoMsg();

                // Field names not listed here are ignored, whereas the other blocks throw
                // NotSupportedException.
                switch (field.Name)
                {
                    case "lineIndex":
                        if (!ParseInt(result.Result, out this.lineIndex))
                            return FailurePoint(ErrorType.NaN);
                        break;

                    case "lineMarker":
                        this.lineMarkerName = (string)result.Result;
                        break;

                    case "surfaceMarker":
                        this.surfaceMarkerName = (string)result.Result;
                        break;

                    case "rhs":
                        if (result.Result is ITransform)
                            this.rhs = (ITransform)result.Result;
                        break;
                }
            }

            if (NextSibling != null)
                NextSibling.TryCalculateValues(prevData);

            return true;
        }

        public override Err<object> GetValue()
        {
            TryCalculateValues(null);
            return new Err<object>(this);
        }

        public void SetMarkerPosition(PatternInstance layerInstance, ref ModelLocalVec3 curPosition, MethodVisualisationPoint vis = null)
        {
            if (layerInstance == null)
                return;

            if (this.lineIndex >= 0 && this.lineIndex < layerInstance.SurfaceGroups.Count)
            {
                var group = layerInstance.SurfaceGroups[this.lineIndex];
                if (group.Surfaces.Count > 0)
                {
                    // markerIndex is -1 when End is asked for in a group with no line markers
                    // (Count 0 minus 1), so the check below skips that case.
                    var markerIndex = ParseLineMarker(this, group);
                    if (markerIndex >= 0)
                    {
                        // Only the chosen surface's marker position moves curPosition.
                        var p1 = group.Surfaces[markerIndex].GetMarkerPosition(this, this.surfaceMarkerName);
                        curPosition.value += p1;
                        var p2 = Vector3.Zero;
                        if (markerIndex + 1 < group.Surfaces.Count)
                            p2 = group.Surfaces[markerIndex + 1].GetMarkerPosition(this, this.surfaceMarkerName);
                        else if (markerIndex > 0)
                            p2 = group.Surfaces[markerIndex - 1].GetMarkerPosition(this, this.surfaceMarkerName);
                    }
                }
            }

            if (this.rhs != null)
                this.rhs.SetMarkerPosition(layerInstance, ref curPosition);
        }

        /// <summary>
        /// Maps the marker text to an index. Empty text and Start give 0. Center gives Count/2, so
        /// 5 markers give 2. End gives Count-1.
        /// </summary>
        private int ParseLineMarker(BlocklyBlock markerBlock, SurfaceGroup group)
        {
            if (string.IsNullOrEmpty(this.lineMarkerName))
                return 0;

            int intValue;
            switch (RouteCurveData.ParseMarker(this.lineMarkerName, out intValue))
            {
                case MarkerType.Start:
                    return 0;

                case MarkerType.Center:
                    return group.UserLineMarkers.Count / 2;

                case MarkerType.End:
                    return group.UserLineMarkers.Count - 1;

                // Index counts only non-null markers. With markers [m, null, m, m] and index 1,
                // the second non-null marker sits at position 2, and 2 is returned.
                case MarkerType.Index:
                    var markerIndex = -1;
                    for (int i = 0; i < group.UserLineMarkers.Count; i++)
                    {
                        if (group.UserLineMarkers[i] != null)
                        {
                            markerIndex++;
                            if (markerIndex == intValue)
                                return i;
                        }
                    }
                    break;

                case MarkerType.Custom:
                    // Custom - Find first with matching name
                    var customIndex = group.UserLineMarkers.FindIndex(m => m != null && m.MarkerNames.Contains(lineMarkerName));
                    if (customIndex != -1)
                        return customIndex;
                    break;
            }

            // Any name left unresolved, including an Index past the last marker, reports an error
            // and falls back to the first surface.
            BProject.Instance.DispatchError(new BlockErrorItem(markerBlock, BlockErrorType.Error, $"Line marker Name '{this.lineMarkerName}' not found.", "Check the name is correct", UserSelection.ErrorTag));
            return 0;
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
