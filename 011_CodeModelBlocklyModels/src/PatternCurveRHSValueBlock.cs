/*
 * Supplies a curve designed in the curve editor as a right-hand curve value. TryCalculateValues
 * parses the surface JSON, a three-letter axis command and an angle step in degrees. It converts
 * the bezier data to a SplineDefinition whose allocations belong to this block's owner object.
 * GetValue recalculates and returns the block itself. Callers then read the curve through
 * GetCurve, which returns null until a spline has been built.
 */
using CodeModel.Blockly.Models.Compose;
using CodeModel.Blockly.Models.Splines;
using Microsoft.Xna.Framework;
using SandboxLib;
using SandboxLib.Foundations;
using System;
using System.Xml;

namespace CodeModel.Blockly.Models
{
    public class PatternCurveRHSValueBlock : BlocklyBlock, IHasCurve
    {
        private string curveJson;
        private string command;
        private float degreeChange = 20;
        /// <summary>
        /// Owns the allocations made for splineDef; they are freed before each rebuild and again in
        /// the finalizer.
        /// </summary>
        private SandboxLib.Cache.GCFreeOwnerDestructable owner;
        private SplineDefinition splineDef;

        public PatternCurveRHSValueBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
            : base(tree, parent, prevSibling, node)
        {
            owner = new SandboxLib.Cache.GCFreeOwnerDestructable();
        }

        ~PatternCurveRHSValueBlock()
        {
            if (owner != null)
                owner.FreeMembers();
        }

        public override bool TryCalculateValues(object prevData)
        {
            // Releases the previous spline's allocations first, and every result is reset, so a
            // failed run leaves no earlier curve behind.
            owner.FreeMembers();

            splineDef = null;
            curveJson = null;
            command = null;
            degreeChange = 20;

            foreach (var f in Fields)
            {
                var fieldResult = f.GetValue();
                if (!fieldResult.Success)
                    return FailurePoint_NoMsg();

                switch (f.Name)
                {
                    case "surface": curveJson = (string)fieldResult.Result; break;
                    case "command": command = (string)fieldResult.Result; break;
                    case "degreeChange":
                        if (!ParseFloat(fieldResult.Result, out degreeChange))
                            return FailurePoint(ErrorType.NaN);
                        break;
                    default: throw new NotSupportedException();
                }
            }


            // The command must be exactly three characters, such as "XYZ"; any other length warns
            // and no spline is built.
            if (command.Length != 3)
                return WarningPoint(ErrorType.InvalidUsageCommand);

            BezierInfo beziers = ParseBezierJSON(curveJson);
            if (beziers == null)
                return WarningPoint("No curve data found", "Open the curve editor and design a curve");

            splineDef = beziers.ToSpline(owner);

            return true;
        }

        public override SandboxLib.Foundations.Err<object> GetValue()
        {
            // The calculation result is not checked: the block is returned even when it failed,
            // and GetCurve then yields null.
            TryCalculateValues(null);

            return new Err<object>(this);
        }

        public RouteCurve GetCurve(PatternRunContext context)
        {
            if (splineDef == null)
                return null;

            // Degrees become radians here; the default 20 becomes about 0.349. Sampling is
            // distributed, with 10 as the last argument.
            return
                new RouteCurve(splineDef, new XYZCommand(command), MathHelper.ToRadians(degreeChange), SampleType.Distributed, 10);
        }
    }
}
