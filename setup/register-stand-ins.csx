// The registry entries that the installers of the outside tools write, pointing at their stand-ins in bin/stubs
// (built with the solution): NCover (NCover.Console), NCoverExplorer, TypeMock Isolator (TMockRunner), Visual
// Studio's Performance Tools (VSInstr, VSPerfCmd, two folders above Visual Studio's InstallDir) and the .NET SDK (sn).
// Test With NCover, TypeMock, Team Coverage, VS Coverage and VS Performance are available once these exist.
// Run as root (the machine entries live in /etc/mono/registry) from the folder that holds bin/, after building:
//   csharp setup/register-stand-ins.csx
using System.IO;
using Microsoft.Win32;

string stubs = Path.GetFullPath(Path.Combine("bin", "stubs"));
using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Gnoso\NCover")) {
	key.SetValue("InstallDir", Path.Combine(stubs, "NCover"));
	key.SetValue("CurrentVersion", "3.4.18");
}
using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Gnoso\NCoverExplorer")) {
	key.SetValue("Application", Path.Combine(stubs, "NCoverExplorer", "NCoverExplorer.exe"));
	key.SetValue("CurrentVersion", "3.4.18");
}
// A 32-bit installer's machine key, as a 64-bit process sees it too (SOFTWARE\Wow6432Node).
foreach (string software in new string[] { @"SOFTWARE\", @"SOFTWARE\Wow6432Node\" })
	using (RegistryKey key = Registry.LocalMachine.CreateSubKey(software + @"TypeMock\TypeMock.NET")) {
		key.SetValue("InstallDir", Path.Combine(stubs, "TypeMock"));
		key.SetValue("CurrentVersion", "6.0.3");
	}
string ide = Path.Combine(stubs, "VisualStudio", "Common7", "IDE");
Directory.CreateDirectory(ide);
using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\VisualStudio\10.0"))
	key.SetValue("InstallDir", ide);
using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\.NETFramework"))
	key.SetValue("sdkInstallRootv2.0", Path.Combine(stubs, "SDK"));
Console.WriteLine("Registered the stand-ins of NCover, NCoverExplorer, TypeMock, the Performance Tools and sn (" + stubs + ").");
