/*
 * Page range whose first and last pages are each optional; either bound may be null.
 */
namespace Contracts
{
	public class PageRange
	{
		public readonly int? First;
		public readonly int? Last;

		public PageRange(int? first, int? last)
		{
			First = first;
			Last = last;
		}

		public override string ToString()
		{
			return string.Format("First=[{0}], Last=[{1}]", First, Last);
		}
	}
}
