using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("launcherUpdate")]
[assembly: AssemblyProduct("launcherUpdate")]
[assembly: ComVisible(false)]
[assembly: InternalsVisibleTo("launcherUpdate.Tests")]

// The updater compares this version with the "version" of version.json and shows it in its window.
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
