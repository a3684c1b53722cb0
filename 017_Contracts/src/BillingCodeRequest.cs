/*
 * Asks for billing codes on behalf of a user; Id stays null unless one is given.
 */
namespace Contracts
{
	public class BillingCodeRequest
	{
		public readonly string UserName;
		public readonly long? Id;

		public BillingCodeRequest(string userName, long? id = null)
		{
			UserName = userName;
			Id = id;
		}
	}
}
