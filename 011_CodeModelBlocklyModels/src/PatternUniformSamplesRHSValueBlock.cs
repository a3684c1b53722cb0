/*
 * Wraps another curve value and switches it to uniform sampling with a fixed number of samples.
 * TryCalculateValues parses the split count and stores the block attached to the "curve" input,
 * which InsertRightConnection fills. GetCurve asks that inner curve for its RouteCurve. It returns
 * a copy set to Uniform with sampleCount samples, so any chain of curve blocks can be resampled
 * this way.
 */
using CodeModel.Blockly.Models.Compose;
using Microsoft.Xna.Framework;
using SandboxLib;
using SandboxLib.Foundations;
using System;
using System.Xml;

namespace CodeModel.Blockly.Models
{
    public class PatternUniformSamplesRHSValueBlock : BlocklyBlock, IHasCurve, IHasRightConnection
    {
        public int sampleCount;
        public IHasCurve rhsCurve;

        public PatternUniformSamplesRHSValueBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
            : base(tree, parent, prevSibling, node)
        {
        }

        public override bool TryCalculateValues(object prevData)
        {
            foreach (var f in Fields)
            {
                var fieldResult = f.GetValue();
                if (!fieldResult.Success)
                    return FailurePoint_NoMsg();

                switch (f.Name)
                {
                    case "splitCount":
                        // The field text must parse as an integer, otherwise a NaN failure is
                        // returned; the value must then be at least 1.
                        if (!ParseInt((string)fieldResult.Result, out sampleCount))
                            return FailurePoint(ErrorType.NaN);
                        break;
                    // A direct cast: a non-null value that is not IHasCurve throws
                    // InvalidCastException, while null is stored as null.
                    case "curve": rhsCurve = (IHasCurve)fieldResult.Result; break;
                    default: throw new NotSupportedException();
                }
            }

            if (sampleCount < 1)
                return WarningPoint("Invalid sample count", "Must take 1 or more samples");

            // The next sibling gets the same prevData.
            if (NextSibling != null)
                NextSibling.TryCalculateValues(prevData);

            return true;
        }

        public override SandboxLib.Foundations.Err<object> GetValue()
        {
            TryCalculateValues(null);

            return new Err<object>(this);
        }

        public RouteCurve GetCurve(PatternRunContext context)
        {
            // Null when nothing is attached or the inner curve yields none.
            RouteCurve curveDef = rhsCurve?.GetCurve(context);
            if (curveDef == null)
                return null;

            curveDef = curveDef.With(UniformSamplesToTake: sampleCount, SampleType: SampleType.Uniform);

            return curveDef;
        }

        public void InsertRightConnection(BlocklyBlock block)
        {
            InsertValueChild("curve", block);
        }
    }
}
