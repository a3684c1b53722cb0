/*
 * Mesh-composition options and the three chainable option blocks that fill them in. Each option
 * block's GetValue returns the block itself, so a parent reads it as an IComposeOption, and its
 * rhs input may hold another option block. UpdateOptions applies the block's own setting to a
 * single mutable ComposeOptions and then passes that same instance to rhs, so settings further
 * along the chain are applied after earlier ones. CombineWithParent then merges a child's options
 * over a parent's into a new object.
 */
using System;
using System.Xml;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Foundations;
using SandboxLib.MathSpace;

namespace CodeModel.Blockly.Models
{
	public class ComposeOptions
	{
		/// <summary>
		/// Shared static instance: mutating it changes what every user of Empty sees.
		/// </summary>
		public static ComposeOptions Empty = new ComposeOptions ();

		/// <summary>
		/// Nullable so that null can mean "not set here", letting CombineWithParent fall back to
		/// the parent's value.
		/// </summary>
		public bool? isConvexOverride = null;

		public Mirror mirrorAxes = Mirror.None;

		public bool HasMirror { get { return !mirrorAxes.Equals (Mirror.None); } }

		public bool? useFlatShading = null;

		public bool UseFlatShading {
			get { return (useFlatShading.HasValue && useFlatShading.Value); }
		}

		public float lowPolyRadianMultiplierValue = 1;

		/// <summary>
		/// True when an odd number of axes are mirrored, because each mirror reverses handedness. X
		/// alone flips the winding, X and Y together cancel out, and X, Y and Z flip it again.
		/// </summary>
		public bool IsFlipFaceWindingOrder {
			get {
				var isFlip = false;
				if (mirrorAxes.X) isFlip = !isFlip;
				if (mirrorAxes.Y) isFlip = !isFlip;
				if (mirrorAxes.Z) isFlip = !isFlip;
				return isFlip;
			}
		}

		public ComposeOptions CombineWithParent (ComposeOptions parentOptions)
		{
			// The child's value wins where it is set, otherwise the parent's is used. If both are
			// unset the result is false, never null. Multipliers compound: a child value of 2
			// under a parent value of 0.5 gives 1.
			return (new ComposeOptions {
				isConvexOverride = (isConvexOverride ?? parentOptions.isConvexOverride) ?? false,
				mirrorAxes = mirrorAxes.Add (parentOptions.mirrorAxes),
				useFlatShading = (useFlatShading ?? parentOptions.useFlatShading) ?? false,
                lowPolyRadianMultiplierValue = lowPolyRadianMultiplierValue * parentOptions.lowPolyRadianMultiplierValue
			});
		}
	}

	public class ComposeRHSOptionIsConvexBlock : BlocklyBlock, IComposeOption, IHasRightConnection
	{
		public bool isConvex = false;

		public IComposeOption rhs = null;

		public ComposeRHSOptionIsConvexBlock (BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node) : base (tree, parent, prevSibling, node, 0)
		{
		}

		public override bool TryCalculateValues (object prevData)
		{
			// Cleared before the fields are read so that a detached rhs block is not carried over
			// from an earlier calculation.
			rhs = null;

			// Convert
			foreach (var field in Fields) {
				var result = field.GetValue ();
				if (!result.Success) return FailurePoint_NoMsg ();

				switch (field.Name) {
				case "isConvex":

					if (!ParseBool(result.Result, out isConvex))
					{
						return FailurePoint (ErrorType.NaN);
					}

					break;
				case "rhs":

					if (result.Result is IComposeOption) rhs = (IComposeOption) result.Result;

					break;
				default:
					throw new NotSupportedException ();
				}
			}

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

		public void UpdateOptions (ComposeOptions mut_options)
		{
			// Overwrites without checking, so a convex block further along rhs, applied
			// afterwards, decides the final value.
			mut_options.isConvexOverride = isConvex;

			if (rhs != null) {
				rhs.UpdateOptions (mut_options);
			}
		}

		public IComposeOption GetRHS ()
		{
			return rhs;
		}

		public void InsertRightConnection(BlocklyBlock block)
		{
			InsertValueChild("rhs", block);
		}
	}

	public class ComposeRHSOptionMirrorBlock : BlocklyBlock, IComposeOption, IHasRightConnection
	{
		public string axes;

		public IComposeOption rhs = null;

		public ComposeRHSOptionMirrorBlock (BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
        : base (tree, parent, prevSibling, node, 0)
		{
		}

		public override bool TryCalculateValues (object prevData)
		{
			rhs = null;

			// Convert
			foreach (var field in Fields) {
				var result = field.GetValue ();
				if (!result.Success) return FailurePoint_NoMsg ();

				switch (field.Name) {
				case "axes":

					axes = (string)result.Result;

					break;
				case "rhs":

					if (result.Result is IComposeOption) rhs = (IComposeOption)result.Result;

					break;
				default:
					throw new NotSupportedException ();
				}
			}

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

		public void UpdateOptions (ComposeOptions mut_options)
		{
			// Each x, y or z toggles that axis, ignoring case, and other characters are skipped.
			// For example "xX" toggles X twice and leaves it unmirrored. A later block in the
			// chain that names an axis already mirrored undoes that mirror.
			if (!String.IsNullOrWhiteSpace (axes)) {
				var chars = axes.ToLower ();
				for (var i = 0; i < chars.Length; i++) {
					switch (chars [i]) {
					case 'x':
						mut_options.mirrorAxes.X = !mut_options.mirrorAxes.X;
						break;
					case 'y':
						mut_options.mirrorAxes.Y = !mut_options.mirrorAxes.Y;
						break;
					case 'z':
						mut_options.mirrorAxes.Z = !mut_options.mirrorAxes.Z;
						break;
					}
				}
			}

			if (rhs != null) {
				rhs.UpdateOptions (mut_options);
			}
		}

		public IComposeOption GetRHS ()
		{
			return rhs;
		}

		public void InsertRightConnection(BlocklyBlock block)
		{
			InsertValueChild("rhs", block);
		}
	}

	public class ComposeRHSOptionFlatShadingBlock : BlocklyBlock, IComposeOption, IHasRightConnection
	{
		public IComposeOption rhs = null;

		public float radianAngleMultiplier = 1;

		public ComposeRHSOptionFlatShadingBlock (BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
        : base (tree, parent, prevSibling, node, 0)
		{
		}

		public override bool TryCalculateValues (object prevData)
		{
			rhs = null;
			// Reset so that an absent multiplier field means 1.
			radianAngleMultiplier = 1;

			// Convert
			foreach (var field in Fields) {
				var result = field.GetValue ();
				if (!result.Success) return FailurePoint_NoMsg ();

				switch (field.Name) {
				case "rhs":

					if (result.Result is IComposeOption) rhs = (IComposeOption)result.Result;

					break;
				case "radianAngleMultiplier":

					if (!ParseFloat(result.Result, out radianAngleMultiplier))
					{
						return FailurePoint (ErrorType.NaN);
					}
					break;
				default:
					throw new NotSupportedException ();
				}
			}

			// Applied after parsing: zero or a negative value such as -2 becomes 1.
			if (radianAngleMultiplier <= 0)
				radianAngleMultiplier = 1;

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

		public void UpdateOptions (ComposeOptions mut_options)
		{
			mut_options.useFlatShading = true;
			// Replaces the value already in the options instead of multiplying it; multipliers
			// compound only in CombineWithParent.
			mut_options.lowPolyRadianMultiplierValue = radianAngleMultiplier;
			if (rhs != null) {
				rhs.UpdateOptions (mut_options);
			}
		}

		public IComposeOption GetRHS ()
		{
			return rhs;
		}

		public void InsertRightConnection(BlocklyBlock block)
		{
			InsertValueChild("rhs", block);
		}
	}
}
