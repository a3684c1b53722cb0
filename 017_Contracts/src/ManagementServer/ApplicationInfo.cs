/*
 * Name and version of an application, both lowercased on construction so later comparisons ignore
 * case; neither may be null.
 */
namespace Contracts.ManagementServer
{
    public class ApplicationInfo
    {
        public readonly string Name;
        public readonly string Version;

        public ApplicationInfo(string name, string version)
        {
            Name = name.ToLowerInvariant();
            Version = version.ToLowerInvariant();
        }

        /// <summary>
        /// Joins the two with no separator: "app" and "2.1" give "app2.1".
        /// </summary>
        public override string ToString() => $"{Name}{Version}";
    }
}
