namespace Configuration
{
    using System.Runtime.Serialization;

    /// <summary>
    /// User name format enumeration serializable from/to json.
    /// </summary>
    public enum UserNameFormat
    {
        /// <summary>
        /// Text codes are the exchanged values; editing one breaks reading previously stored or
        /// sent configuration data.
        /// </summary>
        [EnumMember(Value = "DOMAIN_USERNAME")]
        UserName = 0,
        [EnumMember(Value = "DS_NT4_ACCOUNT_NAME")]
        DomainBackslashUserName = 1,
        [EnumMember(Value = "DS_USER_PRINCIPAL_NAME")]
        UserNameAtDomain = 2
    }
}
