/*
 * Counts pages that share one color class and carries their coverage; ToString nests the
 * coverage's own formatting.
 */
namespace Contracts
{
	public class PageGroup
	{
		public readonly PageColor Color;
		public readonly int Count;
		public readonly ColorCoverage ColorCoverage;

		public PageGroup(PageColor color, int count, ColorCoverage colorCoverage)
		{
			Color = color;
			Count = count;
			ColorCoverage = colorCoverage;
		}

		public override string ToString()
		{
			return string.Format("Color=[{0}], Count=[{1}], ColorCoverage=[{2}]", Color, Count, ColorCoverage);
		}
	}
}
