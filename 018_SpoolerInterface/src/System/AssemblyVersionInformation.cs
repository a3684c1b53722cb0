/*
 * Stamps the assembly version and repeats the same version string as an internal constant.
 */
using System.Reflection;

[assembly: AssemblyVersion("6.0.16.1")]

namespace System;

internal static class AssemblyVersionInformation
{
    internal const string Version = "6.0.16.1";
}
