/*
 * Groups a job's pages by paper size: the size, how many sheets use it and the page groups on it,
 * joined with commas in ToString.
 */
using System.Collections.Generic;

namespace Contracts
{
	public class PaperFormat
	{
		public readonly PaperSize Size;
		public readonly int SheetCount;
		public readonly List<PageGroup> PageGroups;

		public PaperFormat(PaperSize size, int sheetCount, List<PageGroup> pageGroups)
		{
			Size = size;
			SheetCount = sheetCount;
			PageGroups = pageGroups;
		}

		public override string ToString()
		{
			return string.Format("Size=[{0}], SheetCount=[{1}], PageGroups=[{2}]", Size, SheetCount, string.Join(", ", PageGroups));
		}
	}
}
