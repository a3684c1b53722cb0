/*
 * Holds the assembly version as a compile-time constant for attribute use.
 */
namespace System
{
    internal static class AssemblyVersionInformation
    {
        internal const string Version = "6.0.16.1";
    }
}
