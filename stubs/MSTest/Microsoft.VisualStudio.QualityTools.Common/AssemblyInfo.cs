// Stand-in for MSTest's engine (Microsoft.VisualStudio.QualityTools.Common): only the members AlneRio.MSTestRunner calls.
using System.Reflection;

// AlneRio.MSTestRunner reads the MSTest version from this assembly (typeof(ITip).Assembly): 10.0.0.0 is Visual Studio 2010's.
[assembly: AssemblyTitle("Microsoft.VisualStudio.QualityTools.Common")]
[assembly: AssemblyVersion("10.0.0.0")]
