// Stand-in for MSTest's unit test tip (Microsoft.VisualStudio.QualityTools.Tips.UnitTest.Tip): only the members AlneRio.MSTestRunner calls.
using System.Reflection;

// AlneRio.MSTestRunner loads it by name with the version of Microsoft.VisualStudio.QualityTools.Common.
[assembly: AssemblyTitle("Microsoft.VisualStudio.QualityTools.Tips.UnitTest.Tip")]
[assembly: AssemblyVersion("10.0.0.0")]
