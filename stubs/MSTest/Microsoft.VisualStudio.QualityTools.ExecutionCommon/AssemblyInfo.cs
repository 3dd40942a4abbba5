// Stand-in for MSTest's engine (Microsoft.VisualStudio.QualityTools.ExecutionCommon): only the members AlneRio.MSTestRunner calls.
using System.Reflection;

[assembly: AssemblyTitle("Microsoft.VisualStudio.QualityTools.ExecutionCommon")]
[assembly: AssemblyVersion("10.0.0.0")]
