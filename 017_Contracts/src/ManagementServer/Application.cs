/*
 * Wraps an ApplicationInfo stored under the JSON key "image". The JsonConstructor parameter name
 * image is what Json.NET matches to that key.
 */
using Newtonsoft.Json;

namespace Contracts.ManagementServer
{
    public class Application
    {
        [JsonProperty("image")]
        public readonly ApplicationInfo ApplicationInfo;

        [JsonConstructor]
        public Application(ApplicationInfo image)
        {
            ApplicationInfo = image;
        }

        public Application(string name, string version)
        {
            ApplicationInfo = new ApplicationInfo(name, version);
        }
    }
}
