/*
 * Carries the outcome of an authentication attempt: a status plus the user's numeric id and name,
 * all fixed at construction.
 */
namespace Contracts
{
	public class AuthenticationResult
	{
		public readonly AuthenticationStatus Status;
		public readonly int UserId;
		public readonly string UserName;

		public AuthenticationResult(AuthenticationStatus status, int userId, string userName)
		{
			Status = status;
			UserId = userId;
			UserName = userName;
		}
	}
}
