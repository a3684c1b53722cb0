/*
 * Math value blocks that read their Blockly fields and convert them to a number, a vector or an
 * arithmetic result, which GetValue wraps in Err<object>. GetValue recomputes from the fields on
 * every call, so the value follows the current field text. Text is parsed with float.TryParse,
 * which uses the current culture's number format. A parse failure reports ErrorType.NaN, and an
 * unexpected field name throws NotSupportedException.
 */
using System;
using System.Xml;
using Microsoft.Xna.Framework;
using SandboxLib.Foundations;

namespace CodeModel.Blockly.Models
{
	public class BlocklyMathVector3 : BlocklyBlock
	{
		public Microsoft.Xna.Framework.Vector3 result;

		public BlocklyMathVector3(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
		            : base(tree, parent, prevSibling, node, 0)
		{
		}

        public override bool TryCalculateValues(Object prevData)
		{
			// Reset first so a component whose field is absent stays 0; for example xNum "1.5" and
			// yNum "2" alone give (1.5, 2, 0).
			result = Vector3.Zero;

			// Convert
			foreach (var field in Fields) {
				var data = field.GetValue ();
				if (!data.Success) return FailurePoint_NoMsg ();

				float num;
				if (!float.TryParse((String)data.Result, out num))
				{
					return FailurePoint(ErrorType.NaN);
				}

				// Fields are matched by name, not position, so their order in the block does not
				// matter.
				switch (field.Name)
				{
					case "xNum":
						result.X = num;
						break;
					case "yNum":
                        result.Y = num;
                        break;
                    case "zNum":
                        result.Z = num;
                        break;
                    default:
					// Not caught here, so an unknown field name propagates out of both
					// TryCalculateValues and GetValue.
					throw new NotSupportedException ();
				}
			}
            return true;
        }

		public override Err<object> GetValue()
		{
			TryCalculateValues(null);
			return new Err<object>(result);
		}
	}

	public class BlocklyMathArithmetic : BlocklyBlock
	{
		private object result = null;

		public BlocklyMathArithmetic(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
		            : base(tree, parent, prevSibling, node, 0)
		{
		}

        public override bool TryCalculateValues(Object prevData)
		{
			result = null;
			String op = null;
			// Operands default to 0 when the A or B field is absent, and dynamic leaves the choice
			// of operator to run time, based on the types the fields actually return.
			dynamic a = 0;
			dynamic b = 0;

			// Convert
			foreach (var field in Fields) {
				var data = field.GetValue ();
				if (!data.Success) return FailurePoint_NoMsg ();

				switch (field.Name) {
				case "OP":

					// Lower-cased so "ADD" and "add" both match the cases below.
					op = ((String)data.Result).ToLower ();

					break;
				case "A":

					a = data.Result;

					break;
				case "B":

					b = data.Result;

					break;
				default:
					throw new NotSupportedException ();
				}
			}

            // The NotSupportedException for a null or unknown op is thrown inside this try, so it
            // ends as a NaN failure like any other error. Operand types with no matching operator
            // make the runtime binder throw and land here too. Division follows the runtime types:
            // two ints truncate and throw on a zero divisor, while float operands give infinity or
            // NaN without throwing.
            try
            {
                switch (op)
                {
                    case "add":
                        result = a + b;
                        break;
                    case "minus":
                        result = a - b;
                        break;
                    case "multiply":
                        result = a * b;
                        break;
                    case "divide":
                        result = a / b;
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
            catch
            {
				return FailurePoint(ErrorType.NaN);
            }


			return true;
		}

		public override Err<object> GetValue()
		{
			TryCalculateValues(null);
			return new Err<object>(result);
		}
	}

	public class BlocklyMathNumber : BlocklyBlock
	{
		private float num;

		public BlocklyMathNumber(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
		            : base(tree, parent, prevSibling, node, 0)
		{
		}

		public override bool TryCalculateValues(Object prevData)
		{
			// Only the first field is read, so the block must have at least one field.
			var data = Fields[0].GetValue();
			if (!data.Success) return FailurePoint_NoMsg();

			if (!float.TryParse((String)data.Result, out num))
			{
				// Forced back to 0 before reporting NaN, so GetValue then returns 0 instead of an
				// earlier value.
				num = 0;
				return FailurePoint(ErrorType.NaN);
			}

			return true;
		}

		public override Err<object> GetValue()
		{
			TryCalculateValues(null);
			return new Err<object>(num);
		}
	}

	public class BlocklyMathVector3Dir : BlocklyBlock
	{
		private Vector3 dir;

		public BlocklyMathVector3Dir(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
		          : base(tree, parent, prevSibling, node, 0)
		{
		}

		public override bool TryCalculateValues(Object prevData)
		{
			var data = Fields[0].GetValue();
			if (!data.Success) return FailurePoint_NoMsg();

            // Option names map to the XNA unit vectors, for example Up (0,1,0), Left (-1,0,0),
            // Forward (0,0,-1) and Backward (0,0,1). Any other name throws out of this method.
            switch ((string)data.Result)
            {
                case "upOpt":
                    
                    dir = Vector3.Up;
                    break;
                case "downOpt":

                    dir = Vector3.Down;
                    break;
                case "leftOpt":

                    dir = Vector3.Left;
                    break;
                case "rightOpt":

                    dir = Vector3.Right;
                    break;
                case "forwardOpt":

                    dir = Vector3.Forward;
                    break;
                case "backwardOpt":

                    dir = Vector3.Backward;
                    break;
                case "zeroOpt":

                    dir = Vector3.Zero;
                    break;
                case "oneOpt":

                    dir = Vector3.One;
                    break;

                default:
                    throw new NotSupportedException();
            }

			return true;
		}

		public override Err<object> GetValue()
		{
			TryCalculateValues(null);
			return new Err<object>(dir);
		}
	}

	public class BlocklyMathAngle : BlocklyBlock
	{
		/// <summary>
		/// Kept in degrees as typed; this block does no conversion to radians.
		/// </summary>
		private float angleDegrees;

		public BlocklyMathAngle(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
		         : base(tree, parent, prevSibling, node, 0)
		{
		}

		public override bool TryCalculateValues(Object prevData)
		{
			var data = Fields[0].GetValue();
			if (!data.Success) return FailurePoint_NoMsg();

			if (!float.TryParse((String)data.Result, out angleDegrees))
			{
				angleDegrees = 0;
				return FailurePoint(ErrorType.NaN);
			}

			return true;
		}

		public override Err<object> GetValue()
		{
			TryCalculateValues(null);
			return new Err<object>(angleDegrees);
		}
	}
}
