/*
 * Sets assembly-wide version and product metadata, and exposes the same version string as an
 * internal constant in the System namespace for code in this assembly.
 */
using System.Reflection;

[assembly: AssemblyVersion("6.0.16.1")]
[assembly: AssemblyFileVersion("6.0.16.1")]

[assembly: AssemblyCompany("Telvato")]
[assembly: AssemblyProduct("FlexiSpooler")]
[assembly: AssemblyCopyright("Copyright © Telvato 2020")]
[assembly: AssemblyTrademark("FlexiSpooler")]

namespace System
{
    internal static class AssemblyVersionInformation
    {
        internal const string Version = "6.0.16.1";
    }
}
