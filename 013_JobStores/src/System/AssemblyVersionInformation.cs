/*
 * Holds the assembly version as a compile-time constant string for internal use.
 */
namespace System {
    static class AssemblyVersionInformation {
        internal const string Version = "6.0.16.1";
    }
}
