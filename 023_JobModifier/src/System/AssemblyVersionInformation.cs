/*
 * Holds the assembly version string as a compile-time constant in the System namespace.
 */
namespace System
{
    internal static class AssemblyVersionInformation
    {
        internal const string Version = "6.0.16.1";
    }
}
