/*
 * Holds a version string as an internal constant for this assembly.
 */
using System;
using System.Runtime.CompilerServices;

namespace System
{
    static class AssemblyVersionInformation
    {
        /// <summary>
        /// As a const, code that references it embeds the value when compiled.
        /// </summary>
        internal const string Version = "6.0.16.1";
    }
}
