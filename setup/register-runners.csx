// The registry entries that an installer of AlneRio.NET writes for the product's own test runners that no framework
// assembly carries: the MSTest runner (MSTest ships no .tdnet), the ad-hoc runner (AlneRio.AdHoc's AdHocTestRunner, resident,
// for every assembly, tried after the framework runners), and the known framework the ad-hoc runner warns about. (The
// custom runner needs no entry: the AlneRio.Framework.dll.tdnet beside AlneRio.Framework.dll registers it during a run.)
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
// AlneRio.MSTestRunner's MSTest runner (TipUnitTestRunner: the engine is Visual Studio 2010's, MSTest 10.0) for every assembly that
// references or sits beside MSTest's attributes assembly, tried before the ad-hoc runner.
using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\TortaTec\AlneRio.NET\TestRunners\AlneRio MSTest")) {
	key.SetValue(null, "50");
	key.SetValue("FriendlyName", "MSTest");
	key.SetValue("AssemblyPath", Path.Combine(bin, "AlneRio.MSTestRunner.dll"));
	key.SetValue("TypeName", "AlneRio.MSTestRunner.TipUnitTestRunner");
	key.SetValue("TargetFrameworkAssemblyName", "Microsoft.VisualStudio.QualityTools.UnitTestFramework");
}
using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\TortaTec\AlneRio.NET\KnownFrameworks\MSTest")) {
	key.SetValue("AssemblyName", "Microsoft.VisualStudio.QualityTools.UnitTestFramework");
	key.SetValue("Warning", new string[] { "This is an MSTest test: the ad-hoc runner doesn't run it.",
		"Run it with a runner registered for Microsoft.VisualStudio.QualityTools.UnitTestFramework." }, RegistryValueKind.MultiString);
}
Console.WriteLine("Registered the ad-hoc runner (" + Path.Combine(bin, "AlneRio.AdHoc.dll") + ") and the MSTest runner (" + Path.Combine(bin, "AlneRio.MSTestRunner.dll") + ").");
// A test framework's runner with a GUI application, as its installer registers it: the add-in's NUnit GUI command
// (applicationName "NUnit") starts it on the selected project's assembly. Here the GUI is the stand-in
// bin/stubs/TestGui/TestGui.exe (stubs/TestGui), for assemblies that reference nunit.framework.
using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\TortaTec\AlneRio.NET\TestRunners\NUnit")) {
	key.SetValue(null, "10");
	key.SetValue("FriendlyName", "NUnit");
	key.SetValue("TargetFrameworkAssemblyName", "nunit.framework");
	key.SetValue("ApplicationName", "NUnit");
	key.SetValue("Application", Path.Combine(bin, "stubs", "TestGui", "TestGui.exe"));
}
Console.WriteLine("Registered the NUnit GUI application (" + Path.Combine(bin, "stubs", "TestGui", "TestGui.exe") + ").");
