// Stand-in for MSTest's unit test adapter (Microsoft.VisualStudio.QualityTools.Tips.UnitTest.Adapter): only the members AlneRio.MSTestRunner calls.
using System.Reflection;

// AlneRio.MSTestRunner names it in each UnitTestElement with the version of Microsoft.VisualStudio.QualityTools.Common.
[assembly: AssemblyTitle("Microsoft.VisualStudio.QualityTools.Tips.UnitTest.Adapter")]
[assembly: AssemblyVersion("10.0.0.0")]
