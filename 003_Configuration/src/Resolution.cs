/*
 * Defines rendering resolutions whose JSON names come from the EnumMember values rather than the
 * member names.
 */
namespace Configuration
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Resolution enumeration serializable from/to json.
    /// </summary>
    public enum Resolution
    {
        /// <summary>
        /// Zero, the enum default, means no rendering.
        /// </summary>
        [EnumMember(Value = "NO_RENDERING")]
        None = 0,
        [EnumMember(Value = "LOW_RESOLUTION_RENDERING")]
        Low = 1,
        [EnumMember(Value = "HIGH_RESOLUTION_RENDERING")]
        High = 2
    }
}
