using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyVersion(System.AssemblyVersionInformation.Version)]
[assembly: InternalsVisibleTo("DesktopInterface.Tests")]
