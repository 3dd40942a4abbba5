using System;
using System.IO;
using DevEnv;
using Microsoft.Win32;
using Xunit;

namespace AlneRio.Tests.Coverage
{
	/// <summary>
	/// The Test With commands of the profiling runners in the stand-in IDE: the add-in puts their buttons in the menus
	/// only while the Performance Tools and sn are registered.
	/// </summary>
	public class ProfilingCommandsInIdeTests
	{
		static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "bin", "stubs"));
		static readonly string Example = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "example"));

		static string menus(bool registered)
		{
			// The folder is created before it is registered, so InstallDir names a folder that
			// exists.
			string ide = Path.Combine(Stubs, "VisualStudio", "Common7", "IDE");
			Directory.CreateDirectory(ide);
			// A new setup-state file on each call makes the add-in connect in ext_cm_UISetup mode
			// both times. The file is deleted afterwards.
			string setupState = Path.Combine(Path.GetTempPath(), "AlneRio.Tests.Profiling-" + Guid.NewGuid() + ".txt");
			IdeText output = new IdeText();
			using (new RegistryEntries()
				.Set(Registry.LocalMachine, @"Software\Microsoft\VisualStudio\10.0", "InstallDir", registered ? ide : null)
				.Set(Registry.LocalMachine, @"SOFTWARE\Microsoft\.NETFramework", "sdkInstallRootv2.0", registered ? Path.Combine(Stubs, "SDK") : null))
			{
				Ide devenv = new Ide(TextWriter.Synchronized(output));
				devenv.OpenSolution(Path.Combine(Example, "Example.sln"));
				Shell shell = new Shell(devenv, setupState);
				shell.LoadAddIns(new string[] { Path.Combine(Bin, "AlneRio.AddIn") });
				shell.Execute("menus");
				// Quit runs inside the using block, so the add-in disconnects before the registry
				// values are put back.
				shell.Quit();
			}
			File.Delete(setupState);
			return output.ToString();
		}

		[Fact]
		public void TheCommandsAreInTheMenusOnlyWhileTheirToolsAreRegistered()
		{
			string without = menus(false);
			string with = menus(true);
			foreach (string command in new[] { "TeamCoverage", "VSCoverage", "VSPerformance" })
			{
				// The menus command prints a command's name in brackets only for a button bound to
				// that command, so the bracketed name marks the button's presence.
				Assert.DoesNotContain("[AlneRio.AlneRioAddIn." + command + "]", without);
				Assert.Contains("[AlneRio.AlneRioAddIn." + command + "]", with);
			}
		}
	}
}
