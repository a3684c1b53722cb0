/*
 * Holds the assembly version string as an internal compile-time constant.
 */
namespace System
{
	internal static class AssemblyVersionInformation {
		internal const string Version = "6.0.16.1";
	}
}
