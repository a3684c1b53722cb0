/*
 * Holds the assembly's version string as an internal constant in the System namespace.
 */
namespace System
{
  internal static class AssemblyVersionInformation
  {
    internal const string Version = "6.0.16.1";
  }
}
