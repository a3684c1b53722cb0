/*
 * Holds login data as a user name with password, a card number, or a PIN.
 */
using System;

namespace Contracts
{
	public class UserCredentials
	{
		public string UserName { get; set; }
		public string Password { get; set; }
		public string CardNumber { get; set; }
		public string Pin { get; set; }

		/// <summary>
		/// Shows the first non-empty of user name or card number with secrets masked, and otherwise
		/// a masked PIN even when none is set.
		/// </summary>
		public override string ToString()
		{
			if (!String.IsNullOrEmpty(UserName))
				return $"UserName=[{UserName}], Password=[*********].";
			if (!String.IsNullOrEmpty(CardNumber))
				return "CardNumber=[*********].";
			return "Pin=[****].";
		}
	}
}
