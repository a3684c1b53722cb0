/*
 * Notification given by title and message keys; the user name defaults to null and the type to
 * Info.
 */
namespace Contracts
{
	public class TrayNotification
	{
		public readonly NotificationType Type;
		public readonly string UserName;
		public readonly string TitleKey;
		public readonly string MessageKey;

		public TrayNotification(string titleKey, string messageKey, string userName = null, NotificationType type = NotificationType.Info)
		{
			TitleKey = titleKey;
            MessageKey = messageKey;
			UserName = userName;
			Type = type;
		}

		public override string ToString()
		{
			return string.Format("UserName=[{0}], Type=[{1}], TitleKey=[{2}], MessageKey=[{3}]", UserName, Type, TitleKey, MessageKey);
		}
	}
}
