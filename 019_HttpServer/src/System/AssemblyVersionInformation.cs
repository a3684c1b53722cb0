namespace System
{
    /// <summary>
    /// Contains version information for the assembly. This version information is shared by all projects using this code.
    /// </summary>
    internal static class AssemblyVersionInformation
    {
        /// <summary>
        /// Shared version constant for the projects using this code.
        /// </summary>
        internal const string Version = "6.0.16.1";
    }
}
