/*
 * A message addressed to a user by name; ToString prints the user name before the message.
 */
namespace Contracts
{
	public class WindowNotification
	{
		public string Message {get;}
		public string Username {get;}

		public WindowNotification(string message, string username)
		{
			Message = message;
			Username = username;
		}

		public override string ToString()
		{
			return string.Format("UserName=[{0}], Message=[{1}]", Username, Message);
		}
	}
}
