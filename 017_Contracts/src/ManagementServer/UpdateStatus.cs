/*
 * States of an update run, serialized as EnumMember names such as UP_TO_DATE where the serializer
 * honours that attribute.
 */
namespace Contracts.ManagementServer
{
    public enum UpdateStatus
    {
        [System.Runtime.Serialization.EnumMember(Value = "PENDING")]
        Pending,
        [System.Runtime.Serialization.EnumMember(Value = "UPDATING")]
        Updating,
        [System.Runtime.Serialization.EnumMember(Value = "FAILED")]
        Failed,
        [System.Runtime.Serialization.EnumMember(Value = "UP_TO_DATE")]
        UpToDate
    }
}
