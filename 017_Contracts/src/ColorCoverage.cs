/*
 * Holds ink coverage for C, M, Y, K, grey and area, read from a regular-expression match. Values
 * add component by component and divide by a count to form averages, and GetPageColor classifies
 * the result.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Contracts
{
	public class ColorCoverage
	{
		public double C;
		public double M;
		public double Y;
		public double K;
		public double Grey;
		public double Area;

		public ColorCoverage(double c = 0, double m = 0, double y = 0, double k = 0, double grey = 0, double area = 0)
		{
			C = c;
			M = m;
			Y = y;
			K = k;
			Grey = grey;
			Area = area;
		}

		/// <summary>
		/// Reads the named groups c, m, y, k, grey and area with invariant culture, so "0.25"
		/// parses on any locale; a group that fails to parse leaves its field at 0.
		/// </summary>
		public static ColorCoverage Parse(Match matchedCoverage)
		{
			var coverage = new ColorCoverage(0, 0, 0, 0, 0, 0);
			double.TryParse(matchedCoverage.Groups["c"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out coverage.C);
			double.TryParse(matchedCoverage.Groups["m"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out coverage.M);
			double.TryParse(matchedCoverage.Groups["y"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out coverage.Y);
			double.TryParse(matchedCoverage.Groups["k"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out coverage.K);
			double.TryParse(matchedCoverage.Groups["grey"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out coverage.Grey);
			double.TryParse(matchedCoverage.Groups["area"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out coverage.Area);

			return coverage;
		}

		public static ColorCoverage operator +(ColorCoverage addend, ColorCoverage addend2)
		{
			return new ColorCoverage(
				addend.C + addend2.C, 
				addend.M + addend2.M, 
				addend.Y + addend2.Y, 
				addend.K + addend2.K, 
				addend.Grey + addend2.Grey, 
				addend.Area + addend2.Area);
		}

		/// <summary>
		/// A count of 0 does not throw; double division yields infinity or NaN in each component.
		/// </summary>
		public static ColorCoverage operator /(ColorCoverage dividend, int count)
		{
			return new ColorCoverage(
				dividend.C / count, 
				dividend.M / count, 
				dividend.Y / count, 
				dividend.K / count, 
				dividend.Grey / count, 
				dividend.Area / count);
		}

		/// <summary>
		/// Only C, M, Y and K decide the result, and Grey and Area are ignored. If C+M+Y and K are
		/// both within 0.001 of zero, the page is Blank. With C=M=Y=0 and K=0.4 it is
		/// BlackAndWhite, and any C+M+Y of 0.001 or more, such as C=0.2, gives Color.
		/// </summary>
		public PageColor GetPageColor()
		{
			var isBlank = Math.Abs(C + M + Y) < 0.001;

			var hasK = Math.Abs(K) < 0.001;
			if (isBlank)
			{
				if (hasK)
				{
					return PageColor.Blank;
				}

				return PageColor.BlackAndWhite;
			}

			return PageColor.Color;
		}

		/// <summary>
		/// Each value prints with one to three decimals, so 2 becomes "2.0" and 0.12345 becomes
		/// "0.123".
		/// </summary>
		public override string ToString()
		{
			return string.Format("{0}, {1}, {2}, {3}, {4}, {5}", C.ToString("0.0##"), M.ToString("0.0##"), Y.ToString("0.0##"), K.ToString("0.0##"), Grey.ToString("0.0##"), Area.ToString("0.0##"));
		}
	}
}
