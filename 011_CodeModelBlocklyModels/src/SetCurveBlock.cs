/*
 * Blocks that attach curves to pattern processes. SetPatternCurveItemBlock reads a curve option, a
 * three-letter command and an IHasCurve, wraps them in a SetCurveProcessItem and hands it to
 * whichever container arrives as prevData. PatternSurfaceRHSValueBlock turns its surface field
 * into a spline and returns itself as the IHasCurve those blocks consume, building a RouteCurve
 * when asked.
 */
using System;
using System.Xml;
using CodeModel.Blockly.Models.Splines;
using Microsoft.Xna.Framework;
using SandboxLib;
using SandboxLib.Foundations;

namespace CodeModel.Blockly.Models
{
    public class SetPatternCurveItemBlock : BlocklyBlock, IHasRightConnection
    {
        public SetPatternCurveItemBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
            : base(tree, parent, prevSibling, node, 0)
        {
        }

        public override bool TryCalculateValues(Object prevData)
        {
            // Any non-null prevData gets past this check. Only a PatternProcess or an
            // AddProcessProcessItem receives the item below; for other types the item is built but
            // not stored.
            if (prevData == null)
                return WarningPoint_NoMsg();

            string curveOption = null;
            string command = null;
			IHasCurve curve = null;

            // Convert
            foreach (var field in Fields) {
                var result = field.GetValue();
                if (!result.Success) return FailurePoint_NoMsg();

                switch (field.Name) {
                    case "curveOption":
                        curveOption = (String)result.Result;
                        break;
                    case "command":
                        command = (String)result.Result;
                        break;
					case "curve":
						if (result.Result is IHasCurve) curve = (IHasCurve)result.Result;
						break;						
                    default:
                        throw new NotSupportedException();
                }
            }

			if (curve == null)
				return WarningPoint ("Missing curve definition", "Attach a [Curve] block to the right hand side connection");

            // The curve check runs first, so a missing curve is reported before a command that
            // isn't three characters long.
            if (command.Length != 3)
                return WarningPoint(ErrorType.InvalidUsageCommand);

			// Create a new item
			var item = new SetCurveProcessItem(this, curveOption, curve, new XYZCommand(command));
			// A PatternProcess appends the item to its list, while an AddProcessProcessItem
			// receives it through SetCurve together with the curveOption name.
			if (prevData is PatternProcess) {
				(prevData as PatternProcess).Items.Add (item);
			} else if (prevData is AddProcessProcessItem) {
				(prevData as AddProcessProcessItem).SetCurve (curveOption, item);
			}

            // Calculate Next
            if (NextSibling != null)
                NextSibling.TryCalculateValues(prevData);

			return true;
		}

        public override Err<object> GetValue ()
        {
			return new Err<object>(null, false);
        }

		public void InsertRightConnection(BlocklyBlock block)
		{
			InsertValueChild("curve", block);
		}
	}

	public class PatternSurfaceRHSValueBlock : BlocklyBlock, IHasCurve
	{
		/// <summary>
		/// Holds the current spline's resources, which are freed at the start of each recalculation
		/// and again in the finalizer.
		/// </summary>
		public SandboxLib.Cache.GCFreeOwnerDestructable owner;
		public SplineDefinition splineDef = null;
		/// <summary>
		/// Held in degrees and not reset between calculations, so it keeps the last value that
		/// parsed.
		/// </summary>
		float degreeChange = 20;

		public PatternSurfaceRHSValueBlock (BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
		: base (tree, parent, prevSibling, node, 0)
		{
			owner = new SandboxLib.Cache.GCFreeOwnerDestructable ();
		}

		public override bool TryCalculateValues(Object prevData)
		{
			owner.FreeMembers ();
			splineDef = null;
			string curve = null;
			BezierInfo si;

			// Convert
			foreach (var field in Fields) {
				var result = field.GetValue ();
				if (!result.Success) return FailurePoint_NoMsg ();

				switch (field.Name) {
				case "surface":
					curve = (String)result.Result;
					break;
				case "degreeChange":
					if (!ParseFloat(result.Result, out degreeChange)) {
						return FailurePoint(ErrorType.NaN);
					}
					break;
				default:
					throw new NotSupportedException ();
				}
			}

			si = ParseBezierJSON (curve);
			// A null result from the surface data means the block fails with a hint to design a
			// surface in the curve editor.
			if (si == null)
				return FailurePoint("Missing surface definition", "Open the curve editor and design a surface curve");
			splineDef = si.ToSpline (owner);

			// Calculate Next
			if (NextSibling != null)
				NextSibling.TryCalculateValues (prevData);

			return true;
		}

		public override Err<object> GetValue ()
		{
			TryCalculateValues (null);
			return new Err<object> (this);
		}

		public RouteCurve GetCurve(PatternRunContext context)
		{
			// Null until a calculation has produced a spline. The default of 20 degrees becomes
			// about 0.349 radians here.
			if (splineDef == null) return null;
			return new RouteCurve (splineDef, new XYZCommand ("XYZ")
				,MathHelper.ToRadians(degreeChange)
				,SampleType.Distributed
				,10
				,null
				,null
				,null);
		}

		~PatternSurfaceRHSValueBlock ()
		{
			if (owner != null) owner.FreeMembers ();
		}
	}
}
