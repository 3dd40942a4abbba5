// Stand-in for MSTest's test management interface (Microsoft.VisualStudio.QualityTools.TMI): only the members AlneRio.MSTestRunner calls.
using System.Reflection;

[assembly: AssemblyTitle("Microsoft.VisualStudio.QualityTools.TMI")]
[assembly: AssemblyVersion("10.0.0.0")]
