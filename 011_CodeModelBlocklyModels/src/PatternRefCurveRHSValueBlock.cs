/*
 * Reuses one of the curves already set on the running pattern as a right-hand curve value.
 * TryCalculateValues only stores the "option" and "args" fields. GetCurve picks the position,
 * scale or rotation curve from the context and asks it for its RouteCurve. It then builds a new
 * one with the same spline and angle step, the axis command taken from args, and distributed
 * sampling with 10.
 */
using CodeModel.Blockly.Models.Compose;
using Microsoft.Xna.Framework;
using SandboxLib;
using SandboxLib.Foundations;
using System;
using System.Xml;

namespace CodeModel.Blockly.Models
{
    public class PatternRefCurveRHSValueBlock : BlocklyBlock, IHasCurve
    {
        public string option;
        public string args;

        public PatternRefCurveRHSValueBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
            : base(tree, parent, prevSibling, node)
        {
        }

        public override bool TryCalculateValues(object prevData)
        {
            // Fields are not cleared first, so a field absent on a later run keeps its earlier
            // value.
            foreach (var f in Fields)
            {
                var fieldResult = f.GetValue();
                if (!fieldResult.Success)
                    return FailurePoint_NoMsg();

                switch (f.Name)
                {
                    case "option": option = (string)fieldResult.Result; break;
                    case "args": args = (string)fieldResult.Result; break;
                    default: throw new NotSupportedException();
                }
            }

            return true;
        }

        public override SandboxLib.Foundations.Err<object> GetValue()
        {
            TryCalculateValues(null);

            return new Err<object>(this);
        }

        public RouteCurve GetCurve(PatternRunContext context)
        {
            SetCurveProcessItem sourceSetCurve;

            // Any other option, including null when the field was never read, throws
            // NotImplementedException.
            switch (option)
            {
                case "position": sourceSetCurve = context.PositionCurve; break;
                case "scale": sourceSetCurve = context.ScaleCurve; break;
                case "rotation": sourceSetCurve = context.RotationCurve; break;
                default: throw new NotImplementedException();
            }

            // Null when the chosen curve is not set in the context or yields no curve, so the
            // caller gets null as well.
            RouteCurve curveDef = sourceSetCurve?.GetCurve(context);

            if (curveDef == null)
                return null;

            return
                new RouteCurve(curveDef.Spline, new XYZCommand(args), curveDef.RadiansChange, SampleType.Distributed, 10);
        }
    }
}
