/*
 * Ways a user can authenticate; configured values are matched to these member names.
 */
using Configuration.Attributes;

namespace Configuration
{
    public enum AuthenticationType
    {
        DomainUsername,
        UsernameAndPassword,
        StoredUsername,
        Username,
        Card,
        Pin
    }
}
