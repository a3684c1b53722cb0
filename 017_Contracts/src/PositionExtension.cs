/*
 * Maps each Position to a "row,column" string for the parser, with rows Top, Middle, Bottom and
 * columns Left, Center, Right numbered 1 to 3.
 */
using System;

namespace Contracts
{
	public static class PositionExtension
	{
		/// <summary>
		/// Indexed by the enum's integer value, so the values must run from 0 without gaps; any
		/// value not filled in below returns null.
		/// </summary>
		private static readonly string[] positions = new string[Enum.GetValues(typeof(Position)).Length];

		public static string ToParserParameter(this Position position)
		{
			return positions[(int)position];
		}

		static PositionExtension()
		{
			positions[(int) Position.TopLeft] = "1,1";
			positions[(int) Position.TopCenter] = "1,2";
			positions[(int) Position.TopRight] = "1,3";
			positions[(int) Position.MiddleLeft] = "2,1";
			positions[(int) Position.MiddleCenter] = "2,2";
			positions[(int) Position.MiddleRight] = "2,3";
			positions[(int) Position.BottomLeft] = "3,1";
			positions[(int) Position.BottomCenter] = "3,2";
			positions[(int) Position.BottomRight] = "3,3";
		}
	}
}
