// Stand-in for MSTest's unit test object model (Microsoft.VisualStudio.QualityTools.Tips.UnitTest.ObjectModel): only the members AlneRio.MSTestRunner and the stand-in adapter and tip use.
using System.Reflection;

// AlneRio.MSTestRunner loads it by name with the version of Microsoft.VisualStudio.QualityTools.Common.
[assembly: AssemblyTitle("Microsoft.VisualStudio.QualityTools.Tips.UnitTest.ObjectModel")]
[assembly: AssemblyVersion("10.0.0.0")]
