/*
 * Agent descriptor whose GUID is written under the JSON key "guid"; every instance carries the
 * same fixed Version and Type.
 */
using Newtonsoft.Json;
using System;

namespace Contracts.ManagementServer
{
    public class SpoolerAgent
    {
        [JsonProperty("guid")]
        public readonly Guid? Id;
        public readonly string Version = "1.0";
        public readonly string Type = "SPOOLER";

        public SpoolerAgent(Guid? id)
        {
            Id = id;
        }
    }
}
