// The registry entries that an installer of AlneRio.NET writes for the product's own test runner that no framework
// assembly carries: the ad-hoc runner (002's AdHocTestRunner, resident, for every assembly, tried after the framework
// runners), and the known framework the ad-hoc runner warns about. (The custom runner needs no entry: the
// AlneRio.Framework.dll.tdnet beside AlneRio.Framework.dll registers it during a run.)
// Run from the folder that holds bin/, after building:  csharp setup/register-runners.csx
using System.IO;
using Microsoft.Win32;

string bin = Path.GetFullPath("bin");
using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\TortaTec\AlneRio.NET\TestRunners\AlneRio Ad Hoc")) {
	key.SetValue(null, "100");
	key.SetValue("FriendlyName", "Ad hoc");
	key.SetValue("AssemblyPath", Path.Combine(bin, "AlneRio.AdHoc.dll"));
	key.SetValue("TypeName_Resident", "AlneRio.AdHoc.TestRunner.AdHocTestRunner");
	key.SetValue("TargetFrameworkAssemblyName", "*");
}
using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\TortaTec\AlneRio.NET\KnownFrameworks\MSTest")) {
	key.SetValue("AssemblyName", "Microsoft.VisualStudio.QualityTools.UnitTestFramework");
	key.SetValue("Warning", new string[] { "This is an MSTest test: the ad-hoc runner doesn't run it.",
		"Run it with a runner registered for Microsoft.VisualStudio.QualityTools.UnitTestFramework." }, RegistryValueKind.MultiString);
}
Console.WriteLine("Registered the ad-hoc runner (" + Path.Combine(bin, "AlneRio.AdHoc.dll") + ").");
