/*
 * Size and hash of a file, with the hash lowercased so hex text in either case compares equal.
 */
using Newtonsoft.Json;

namespace Contracts.ManagementServer
{
    public class CheckSum
    {   
        public readonly long Size;

        [JsonProperty("CheckSum")]
        public readonly string Hash;

        public CheckSum(long size, string checksum)
        {
            Size = size;
            Hash = checksum.ToLowerInvariant();
        }

        /// <summary>
        /// Matches on both size and hash. Two nulls compare equal, while null against an instance
        /// does not, because a lifted null never equals a number.
        /// </summary>
        public static bool operator ==(CheckSum a, CheckSum b) => a?.Size == b?.Size && a?.Hash == b?.Hash;
        public static bool operator !=(CheckSum a, CheckSum b) => !(a == b);
    }
}
