/*
 * Where the certificate is taken from; the EnumMember strings are the values configuration uses,
 * matched by ConfigurationKeyAttribute.ParseEnum.
 */
using System.Runtime.Serialization;

namespace Configuration
{
    public enum CertificateSource
    {
        [EnumMember(Value = "windowscertstore")]
        WindowsCertificationStore,
        [EnumMember(Value = "filesystem")]
        FileSystem,
        [EnumMember(Value = "default")]
        Default
    }
}
