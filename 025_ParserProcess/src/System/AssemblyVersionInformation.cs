/*
 * Sets the assembly and file version attributes and exposes the same version string as a constant
 * for code inside the assembly.
 */
using System.Reflection;

[assembly: AssemblyVersion("6.0.16.1")]
[assembly: AssemblyFileVersion("6.0.16.1")]

namespace System
{
    internal static class AssemblyVersionInformation
    {
        internal const string Version = "6.0.16.1";
    }
}
