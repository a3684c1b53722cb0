/*
 * Four expression blocks read scale or rotation settings from their fields and apply them to an
 * SRTContainer. Each block resets its state in TryCalculateValues and fills it from named fields.
 * It fails if a field fails or a number does not parse, and then recalculates its next sibling.
 * GetValue recalculates and hands the block itself to the parent, which uses it as an ITransform.
 * SetTransform applies this block's change and then passes the same container to the block in its
 * "rhs" field, so a chain of blocks applies its steps in order into one transform.
 */
using System;
using System.Xml;

using Microsoft.Xna.Framework;

using BEPUutilities;

using Sandbox.Visualisation;

using SandboxLib;
using SandboxLib.MathSpace;
using SandboxLib.Foundations;

using CodeModel.Blockly.Models.Compose;

namespace CodeModel.Blockly.Models
{
	/// <summary>
	/// Scales by one common factor along the axes named by letters in its "axis" field.
	/// </summary>
	public class TransformRHSScaleBlock : TransformBaseBlock, ITransform
	{
		string command;
		/// <summary>
		/// Starts at 1, so a scale block whose factor is never set leaves the size unchanged.
		/// </summary>
		float factor = 1;
		ITransform rhs;

		public TransformRHSScaleBlock( BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node ) : base( tree, parent, prevSibling, node ) {}

		public override bool TryCalculateValues( object prevData )
		{
			// Every recalculation starts from defaults, so a field removed since the last pass
			// does not leave its old value behind.
			command = null;
			factor = 1;
			rhs = null;
			foreach (BlocklyBlockChild field in Fields)
			{
				Err<object> value = field.GetValue();
				if (!value.Success) return FailurePoint_NoMsg();

				switch (field.Name)
				{
					case "axis":		{ command = (string)value.Result; } break;
					case "scaleFactor":
						{ if ( ! ParseFloat( value.Result, out factor ) ) return FailurePoint(ErrorType.NaN); } break;
					// A value in the "rhs" slot that is not a transform is ignored and leaves rhs
					// null, which ends the chain at this block.
					case "rhs":			{ if (value.Result is ITransform) rhs = (ITransform)value.Result; } break;
				}
			}

			// The sibling's result is not checked; this block's success depends only on its own
			// fields.
			if (NextSibling != null) NextSibling.TryCalculateValues(prevData);
			return true;
		}

		public override Err<object> GetValue(  )
		{
			// Values are recalculated on every read, so the block handed to a parent always
			// reflects the current field contents; a field that fails gives the parent a failure.
			if (!TryCalculateValues(null)) return new Err<object>(null, false);
			return new Err<object>(this);
		}

		/// <summary>
		/// Each x, y or z letter in command, in either case, sets that component to factor, and
		/// other characters are ignored. For "xZ" with factor 2 the result is (2, 1, 2). Needs
		/// command set by a successful TryCalculateValues.
		/// </summary>
		public Vector3 GetScale()
		{
			Vector3 scale = Vector3.One;

			string n = command.ToLower();
			for (int i = 0; i < n.Length; i++)
			{
				char c = n[i];
				switch (c)
				{
					case 'x': scale.X = factor; break;
					case 'y': scale.Y = factor; break;
					case 'z': scale.Z = factor; break;
				}
			}

			return scale;
		}

		/// <summary>
		/// Scaling is applied before rhs, so any later block in the chain works on the already
		/// scaled transform.
		/// </summary>
		public void SetTransform( SRTContainer transform, PatternLayer currentLayer )
		{
			Vector3 scale = GetScale();
			transform.Transform.ScaleBy(scale);

			if (rhs != null) rhs.SetTransform(transform, currentLayer);
		}

		public void SetMarkerPosition( PatternInstance layerInstance, ref ModelLocalVec3 curPosition, MethodVisualisationPoint vis = null ) {}

		public ITransform GetRHS()
		{
			return rhs;
		}
	}

	/// <summary>
	/// Rotates about an axis built from the x, y and z letters in its "axis" field.
	/// </summary>
	public class TransformRHSRotationBlock : TransformBaseBlock, ITransform
	{
		string axis;
		float degrees;
		ITransform rhs;

		public TransformRHSRotationBlock( BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node ) : base( tree, parent, prevSibling, node ) {}

		public override bool TryCalculateValues( object prevData )
		{
			axis = null;
			degrees = 0;
			rhs = null;
			foreach (BlocklyBlockChild field in Fields)
			{
				Err<object> value = field.GetValue();
				if (!value.Success) return FailurePoint_NoMsg();

				switch (field.Name)
				{
					case "axis":		{ axis = (string)value.Result; } break;
					case "degrees":
						{ if ( ! ParseFloat( value.Result, out degrees ) ) return FailurePoint(ErrorType.NaN); } break;
					case "rhs":			{ if (value.Result is ITransform) rhs = (ITransform)value.Result; } break;
				}
			}

			if (NextSibling != null) NextSibling.TryCalculateValues(prevData);
			return true;
		}

		public override Err<object> GetValue(  )
		{
			// A field that fails leaves the block unusable, so the parent gets a failure.
			if (!TryCalculateValues(null)) return new Err<object>(null, false);
			return new Err<object>(this);
		}

		/// <summary>
		/// Each letter found sets that axis component to 1, so "xy" gives (1, 1, 0), normalised to
		/// about (0.707, 0.707, 0), and the quaternion turns by degrees, converted to radians,
		/// about it. A string with none of those letters leaves a zero vector whose normalisation
		/// gives zero or NaN; IsZeroOrNaN catches that and the result stays Identity.
		/// </summary>
		public Quaternion GetTransform()
		{
			Quaternion rot = Quaternion.Identity;

			float rads = MathHelper.ToRadians(degrees);

			Vector3 axis3 = Vector3.Zero;
			string n = axis.ToLower();
			for (int i = 0; i < n.Length; i++)
			{
				char c = n[i];
				switch (c)
				{
					case 'x': axis3.X = 1; break;
					case 'y': axis3.Y = 1; break;
					case 'z': axis3.Z = 1; break;
				}
			}
			axis3.Normalize();

			if ( ! axis3.IsZeroOrNaN() )
			{
				rot = Quaternion.CreateFromAxisAngle(axis3, rads);
			}

			return rot;
		}

		public void SetTransform( SRTContainer transform, PatternLayer currentLayer )
		{
			Quaternion rot = GetTransform();
			// The rotation is multiplied onto whatever rotation the container already holds, and
			// rhs multiplies after it; quaternion products depend on order, so reordering the
			// chain changes the result.
			transform.Transform.rotation *= rot;
			if (rhs != null) rhs.SetTransform(transform, currentLayer);
		}

		public void SetMarkerPosition( PatternInstance layerInstance, ref ModelLocalVec3 curPosition, MethodVisualisationPoint vis = null) {}

		public ITransform GetRHS()
		{
			return rhs;
		}
	}

	/// <summary>
	/// Field names tie yaw to Y, pitch to X and roll to Z, in the argument order
	/// CreateFromYawPitchRoll expects.
	/// </summary>
	public class TransformRHSYawPitchRollBlock : TransformBaseBlock, ITransform
	{
		float yawYDegrees;
		float pitchXDegrees;
		float rollZDegrees;
		ITransform rhs;

		public TransformRHSYawPitchRollBlock( BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node ) : base( tree, parent, prevSibling, node ) {}

		public override bool TryCalculateValues( object prevData )
		{
			yawYDegrees = pitchXDegrees = rollZDegrees = 0;
			rhs = null;
			foreach (BlocklyBlockChild field in Fields)
			{
				Err<object> value = field.GetValue();
				if (!value.Success) return FailurePoint_NoMsg();

				switch (field.Name)
				{
					case "yaw":		{ if ( ! ParseFloat( value.Result, out yawYDegrees ) ) return FailurePoint(ErrorType.NaN); } break;
					case "pitch":	{ if ( ! ParseFloat( value.Result, out pitchXDegrees ) ) return FailurePoint(ErrorType.NaN); } break;
					case "roll":	{ if ( ! ParseFloat( value.Result, out rollZDegrees ) ) return FailurePoint(ErrorType.NaN); } break;
					case "rhs":		{ if (value.Result is ITransform) rhs = (ITransform)value.Result; } break;
				}
			}

			if (NextSibling != null) NextSibling.TryCalculateValues(prevData);
			return true;
		}

		public override Err<object> GetValue(  )
		{
			// A field that fails leaves the block unusable, so the parent gets a failure.
			if (!TryCalculateValues(null)) return new Err<object>(null, false);
			return new Err<object>(this);
		}

		public Quaternion GetTransform()
		{
			return Quaternion.CreateFromYawPitchRoll(MathHelper.ToRadians(yawYDegrees), MathHelper.ToRadians(pitchXDegrees), MathHelper.ToRadians(rollZDegrees));
		}

		public void SetTransform( SRTContainer transform, PatternLayer currentLayer )
		{
			// Builds the same quaternion as GetTransform, so a change to one has to be copied to
			// the other.
			Quaternion q = Quaternion.CreateFromYawPitchRoll(MathHelper.ToRadians(yawYDegrees), MathHelper.ToRadians(pitchXDegrees), MathHelper.ToRadians(rollZDegrees));
			transform.Transform.rotation *= q;
			if (rhs != null) rhs.SetTransform(transform, currentLayer);
		}

		public void SetMarkerPosition( PatternInstance layerInstance, ref ModelLocalVec3 curPosition, MethodVisualisationPoint vis = null) { }

		public ITransform GetRHS()
		{
			return rhs;
		}
	}

	/// <summary>
	/// Takes the rotation axis as three numeric components rather than as letters.
	/// </summary>
	public class TransformRHSAxisAngleBlock : TransformBaseBlock, ITransform
	{
		Vector3 axis;
		float angleDegrees;
		ITransform rhs;

		public TransformRHSAxisAngleBlock( BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node ) : base( tree, parent, prevSibling, node ) { }

		public override bool TryCalculateValues( object prevData )
		{
			axis = Vector3.Zero;
			angleDegrees = 0;
			rhs = null;
			foreach (BlocklyBlockChild field in Fields)
			{
				Err<object> value = field.GetValue();
				if (!value.Success) return FailurePoint_NoMsg();

				switch (field.Name)
				{
					// ParseFloat writes straight into the components of the axis vector, which
					// works because axis is a field and not a property.
					case "x":		{ if ( ! ParseFloat( value.Result, out axis.X ) ) return FailurePoint(ErrorType.NaN); } break;
					case "y":		{ if ( ! ParseFloat( value.Result, out axis.Y ) ) return FailurePoint(ErrorType.NaN); } break;
					case "z":		{ if ( ! ParseFloat( value.Result, out axis.Z ) ) return FailurePoint(ErrorType.NaN); } break;
					case "angle":	{ if ( ! ParseFloat( value.Result, out angleDegrees ) ) return FailurePoint(ErrorType.NaN); } break;
					case "rhs":		{ if (value.Result is ITransform) rhs = (ITransform)value.Result; } break;
				}
			}

			// The axis is normalised once here, after all components are read. An all-zero axis
			// means no rotation, like the named-axis rotation block.
			axis.Normalize();
			if (NextSibling != null) NextSibling.TryCalculateValues(prevData);
			return true;
		}

		public override Err<object> GetValue(  )
		{
			// A field that fails leaves the block unusable, so the parent gets a failure.
			if (!TryCalculateValues(null)) return new Err<object>(null, false);
			return new Err<object>(this);
		}

		public Quaternion GetTransform()
		{
			// For x=0, y=0, z=2 and angle 90, the stored axis is (0, 0, 1) and the result is a
			// quarter turn about Z; a zero axis yields Identity.
			if (axis.IsZeroOrNaN()) return Quaternion.Identity;
			return Quaternion.CreateFromAxisAngle(axis, MathHelper.ToRadians(angleDegrees));
		}

		public void SetTransform( SRTContainer transform, PatternLayer currentLayer )
		{
			Quaternion q = GetTransform();
			transform.Transform.rotation *= q;
			if (rhs != null) rhs.SetTransform(transform, currentLayer);
		}

		public void SetMarkerPosition( PatternInstance layerInstance, ref ModelLocalVec3 curPosition, MethodVisualisationPoint vis = null) { }

		public ITransform GetRHS()
		{
			return rhs;
		}
	}
}
