/*
 * Pairs a user name with a search pattern for a billing-code lookup; both are fixed at
 * construction.
 */
namespace Contracts
{
	public class BillingCodeSearchRequest
	{
		public readonly string UserName;
		public readonly string SearchPattern;

		public BillingCodeSearchRequest(string userName, string searchPattern)
		{
			UserName = userName;
			SearchPattern = searchPattern;
		}
	}
}
