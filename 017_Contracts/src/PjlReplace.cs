/*
 * One find-and-replace pair of PJL strings, as carried in FinishingOptions.PjlReplace.
 */
namespace Contracts
{
	public class PjlReplace
	{
		public readonly string Find;
		public readonly string Replace;

		public PjlReplace(string find, string replace)
		{
			Find = find;
			Replace = replace;
		}

		public override string ToString()
		{
			return string.Format("Find=[{0}], Replace=[{1}]", Find, Replace);
		}
	}
}
