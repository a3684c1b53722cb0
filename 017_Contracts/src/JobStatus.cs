/*
 * Lifecycle states of a print job. EnumMember gives each state an uppercase wire name such as
 * PRINTED, which serializers that read that attribute use.
 */
using System.Runtime.Serialization;

namespace Contracts
{
    public enum JobStatus
    {
        [EnumMember(Value = "ACCEPTED")]
        Accepted,
        [EnumMember(Value = "PRINTED")]
        Printed,
        [EnumMember(Value = "PRINTING")]
        Printing,
        [EnumMember(Value = "PENDING")]
        Pending,
        [EnumMember(Value = "REQUEUED")]
        Requeued,
        [EnumMember(Value = "CANCELED")]
        Canceled
    }
}
