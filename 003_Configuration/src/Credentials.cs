/*
 * Turns a user|password setting into immutable credentials and decrypts passwords that start with
 * "code,". Any unusable input gives an empty user name and password instead of an exception.
 */
using System;
using NLog;

namespace Configuration
{
	public class Credentials
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		public readonly string UserName;
		public readonly string Password;

		private Credentials(string userName = "", string password = "")
		{
			UserName = userName;
			Password = password;
		}

		public static Credentials Parse(string configString)
		{
			if (configString == null)
			{
				return new Credentials();
			}

			// Splits at the first separator only, so "u|p|q" gives the user u and the password
			// p|q.
			var seperatorIndex = configString.IndexOf('|');
			if (seperatorIndex == -1)
			{
				return new Credentials();
			}

			var userName = configString.Substring(0, seperatorIndex);

			var password = configString.Substring(seperatorIndex + 1);
			try
			{
				if (password.StartsWith("code,"))
					password = password.Decrypt();
			}
			catch (Exception e)
			{
				logger.Error(e, "Failed to decrypt password.");
				return new Credentials();
			}

			return new Credentials(userName, password);
		}
	}
}
