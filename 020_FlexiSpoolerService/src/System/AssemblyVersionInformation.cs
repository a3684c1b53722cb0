/*
 * Sets the assembly's description and version, and exposes that same version as a constant.
 */
using System.Reflection;

[assembly: AssemblyDescription("FlexiSpoolerUpdater")]
[assembly: AssemblyVersion("6.0.16.1")]
[assembly: AssemblyFileVersion("6.0.16.1")]

namespace System
{
	internal static class AssemblyVersionInformation
	{
		internal const string Version = "6.0.16.1";
	}
}
