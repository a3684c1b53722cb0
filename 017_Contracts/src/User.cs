/*
 * A user's account name and display name, both set once; ToString shows both.
 */
namespace Contracts
{
    public class User
    {
        public readonly string UserName;
        public readonly string DisplayName;

        public User(string userName, string displayName)
        {
            UserName = userName;
            DisplayName = displayName;
        }

        public override string ToString() => $"UserName=[{UserName}], DisplayName=[{DisplayName}].";
    }
}
