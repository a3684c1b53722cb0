using System;

namespace Contracts
{
	/// <summary>
	/// Maps a Position to a "row,column" string on a 3x3 grid.
	/// </summary>
	public static class PositionExtension
	{
		/// <summary>
		/// Sized by how many Position values exist; the index is the enum's int value.
		/// </summary>
		private static readonly string[] positions = new string[Enum.GetValues(typeof(Position)).Length];

		public static string ToParserParameter(this Position position)
		{
			// Throws IndexOutOfRangeException if the int value is outside the array; a value not
			// set below gives null.
			return positions[(int)position];
		}

		static PositionExtension()
		{
			positions[(int) Position.NorthWest] = "1,1";
			positions[(int) Position.North] = "1,2";
			positions[(int) Position.NorthEast] = "1,3";
			positions[(int) Position.West] = "2,1";
			positions[(int) Position.Center] = "2,2";
			positions[(int) Position.East] = "2,3";
			positions[(int) Position.SouthWest] = "3,1";
			positions[(int) Position.South] = "3,2";
			positions[(int) Position.SouthEast] = "3,3";
		}
	}
}
