/*
 * Holds two optional vendor-specific values, a driver job id and a user code, both null by
 * default; ToString prints both.
 */
namespace Contracts
{
	public class VendorSpecifics
	{
		public readonly string KmDriverJobId;
		public readonly string RicohUserCode;

		public VendorSpecifics(string kmDriverJobId = null, string ricohUserCode = null)
		{
			KmDriverJobId = kmDriverJobId;
			RicohUserCode = ricohUserCode;
		}

		public override string ToString()
		{
			return string.Format("RichoUserCode=[{0}], KmDriverJobId=[{1}].", RicohUserCode, KmDriverJobId);
		}
	}
}
