// Stand-in for MSTest's agent object model (Microsoft.VisualStudio.QualityTools.AgentObject): only the members AlneRio.MSTestRunner calls.
using System.Reflection;

[assembly: AssemblyTitle("Microsoft.VisualStudio.QualityTools.AgentObject")]
[assembly: AssemblyVersion("10.0.0.0")]
