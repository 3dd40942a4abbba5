/*
 * Drives the Reflector command in an IDE model opened on the example solution, with a Reflector
 * executable copied into a per-test temporary folder and registered under the options registry
 * value. The constructor gives each test its own shell, setup-state file and folder. Dispose kills
 * any Reflector process the service started, quits the shell, restores the saved registry value
 * and deletes the folder. The tests cover the configuration written before launch, the started
 * process's own output, the status messages for a missing, unsupported or foreign executable, and
 * the way back from Go To Source Code into the editor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using AlneRio.Services.Reflector;
using DevEnv;
using Microsoft.Win32;
using Xunit;

namespace AlneRio.Tests.Reflector
{
	/// <summary>
	/// The Reflector command in the stand-in IDE on the README's example solution: ReflectorService finds Reflector.exe
	/// (the stand-in, copied to a folder of its own and registered in the options), writes its Reflector.cfg and starts
	/// it; and AlneRio.Reflector's Go To Source Code coming back into the IDE through the add-in's GoToCref command.
	/// </summary>
	public class ReflectorCommandTests : IDisposable
	{
		/// <summary>
		/// The example solution is taken from three folders above the test output folder.
		/// </summary>
		static readonly string Example = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "example"));
		const string OptionsKey = @"Software\TortaTec\AlneRio.NET\Options\Reflector";
		const string ApplicationValue = "Application7";

		private readonly IdeText output = new IdeText();
		private readonly string setupState = Path.Combine(Path.GetTempPath(), "AlneRio.Tests.Reflector-" + Guid.NewGuid() + ".txt");
		private readonly string folder = Path.Combine(Path.GetTempPath(), "AlneRio.Tests.Reflector-" + Guid.NewGuid());
		/// <summary>
		/// The user's value before the test, null when there was none; Dispose writes it back or
		/// deletes the value to match.
		/// </summary>
		private readonly object savedApplication;
		private readonly Shell shell;

		public ReflectorCommandTests()
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(OptionsKey))
				savedApplication = key.GetValue(ApplicationValue);
			Directory.CreateDirectory(folder);
			// Status and editor messages go to output, which the assertions search as one string.
			Ide ide = new Ide(TextWriter.Synchronized(output));
			ide.OpenSolution(Path.Combine(Example, "Example.sln"));
			shell = new Shell(ide, setupState);
			shell.LoadAddIns(new string[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlneRio.AddIn") });
		}

		public void Dispose()
		{
			// The started process is read from a private field of the service the first add-in
			// provides, so a Reflector left running is killed before the shell quits.
			Process reflector = (Process) typeof(ReflectorService).GetField("process", BindingFlags.Instance | BindingFlags.NonPublic)
				.GetValue(((IServiceProvider) shell.Ide.AddIns[0].Object).GetService(typeof(ReflectorService)));
			if (reflector != null && !reflector.HasExited) reflector.Kill();
			shell.Quit();
			File.Delete(setupState);
			setApplication(savedApplication as string);
			Directory.Delete(folder, true);
		}

		private static void setApplication(string application)
		{
			// DeleteValue with false ignores a missing value, so restoring "none" works whether or
			// not the test set one.
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(OptionsKey))
				if (application == null) key.DeleteValue(ApplicationValue, false);
				else key.SetValue(ApplicationValue, application);
		}

		/// <summary>Reflector.exe (the stand-in) with the given Reflector.exe.config, registered in the options.</summary>
		private string registerReflector(string appConfig)
		{
			string exe = Path.Combine(folder, "Reflector.exe");
			// File.Copy does not overwrite, so each test registers at most once in its fresh
			// folder.
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Reflector.exe"), exe);
			File.WriteAllText(exe + ".config", appConfig);
			setApplication(exe);
			return exe;
		}

		[Fact]
		public void ReflectorOnATestClass_StartsReflectorWithTheConfigurationTheCodeWrote()
		{
			// The config declares the runtime the service reports for this system, so the runtime
			// check passes and the launch goes ahead.
			registerReflector("<configuration><startup><supportedRuntime version='" + ReflectorService.Utilities.GetSystemVersion() + "' /></startup></configuration>");
			string addIn = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlneRio.Reflector.dll") + "\"";
			// Seeds Reflector.cfg with a custom section to keep, an old assembly entry to drop,
			// and the add-in line already present, to check it is not written twice.
			File.WriteAllLines(Path.Combine(folder, "Reflector.cfg"), new string[] { "[Custom]", "kept", "[AssemblyList]", "\"old.dll\"", "[AddInManager]", addIn });

			shell.Execute("select Example\\CalculatorTests\\CalculatorTests.cs");
			shell.Execute("exec AlneRio.AlneRioAddIn.Reflector");

			List<string> cfg = new List<string>(File.ReadAllLines(Path.Combine(folder, "Reflector.cfg")));
			// After the command the add-in line appears once, the custom section keeps its line,
			// the old assembly is replaced by the selected project's bin/Debug/net48 output, and
			// an [AssemblyManager] section exists.
			Assert.Single(cfg.FindAll(line => line == addIn));
			Assert.Equal("kept", cfg[cfg.IndexOf("[Custom]") + 1]);
			Assert.DoesNotContain("\"old.dll\"", cfg);
			Assert.Contains("\"" + Path.Combine(Example, "CalculatorTests", "bin", "Debug", "net48", "CalculatorTests.dll") + "\"", cfg);
			Assert.Contains("[AssemblyManager]", cfg);
			// Mono gives no process a main window handle, so the wait for Reflector's window ends here.
			Assert.Contains("Status: Couldn't find the application window for .NET Reflector", output.ToString());
		}

		/// <summary>
		/// What follows on Windows, where ReflectorService gets the window: Reflector, started with the configuration the
		/// code wrote, loads AlneRio.Reflector's package (its buttons on the browser's menus) and selects what RemoteController sends.
		/// </summary>
		[Fact]
		public void StartedReflector_LoadsThePackageAndSelectsTheCrefSentToItsWindow()
		{
			string exe = registerReflector("<configuration />");
			shell.Execute("select Example\\CalculatorTests\\CalculatorTests.cs");
			shell.Execute("exec AlneRio.AlneRioAddIn.Reflector");
			// Runs the copied executable under mono with the configuration the command just wrote,
			// with standard input and output redirected so the test can talk to it.
			ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + exe + "\" \"/configuration:" + Path.Combine(folder, "Reflector.cfg") + "\"");
			startInfo.UseShellExecute = false;
			startInfo.RedirectStandardInput = startInfo.RedirectStandardOutput = true;

			using (Process reflector = Process.Start(startInfo))
			{
				string line, lines = "";
				// Reads until the process prints its window handle, keeping earlier lines for the
				// final checks.
				while ((line = reflector.StandardOutput.ReadLine()) != null && !line.StartsWith("Window: "))
					lines += line + "\n";
				// The handle is parsed as an int; sending a type cref to that window must make the
				// process print a "Selected: " line.
				new global::Reflector.RemoteController(new IntPtr(int.Parse(line.Substring("Window: ".Length)))).SelectTypeDeclaration("T:Example.CalculatorTests");
				while ((line = reflector.StandardOutput.ReadLine()) != null && !line.StartsWith("Selected: "))
					lines += line + "\n";
				// After "bars" the output must list the command bar holding Go To Source Code;
				// "quit" ends the process so ReadToEnd returns.
				reflector.StandardInput.WriteLine("bars");
				reflector.StandardInput.WriteLine("quit");
				lines += line + "\n" + reflector.StandardOutput.ReadToEnd();
				reflector.WaitForExit();

				Assert.Contains("Package: AlneRio.Reflector.VisualStudioPackage", lines);
				Assert.Contains("Assembly: " + Path.Combine(Example, "CalculatorTests", "bin", "Debug", "net48", "CalculatorTests.dll"), lines);
				Assert.Contains("Selected: T:Example.CalculatorTests", lines);
				Assert.Contains("Command bar: - | Go To Source Code", lines);
			}
		}

		[Fact]
		public void Reflector_Absent_IsReportedInTheStatusBar()
		{
			setApplication(null);

			shell.Execute("exec AlneRio.AlneRioAddIn.Reflector");

			Assert.Contains("Status: Use 'Options > AlneRio.Net > Reflector' to register .NET Reflector", output.ToString());
		}

		[Fact]
		public void Reflector_ThatDoesNotDeclareThisRuntime_IsReportedWithTheLineToAdd()
		{
			// Declares only an older runtime, so the check fails and the status text carries the
			// supportedRuntime line to add for this system.
			registerReflector("<configuration><startup><supportedRuntime version='v1.1.4322' /></startup></configuration>");

			shell.Execute("exec AlneRio.AlneRioAddIn.Reflector");

			Assert.Contains("Status: You appear to be using a version of .NET (" + ReflectorService.Utilities.GetSystemVersion() + ") that .NET Reflector doesn't know about", output.ToString());
			Assert.Contains("<supportedRuntime version='" + ReflectorService.Utilities.GetSystemVersion() + "' />", output.ToString());
		}

		[Fact]
		public void Reflector_OfAnotherVersion_IsReportedAsIncompatible()
		{
			// The service's own assembly is an existing file but not a Reflector the add-in
			// accepts, which gives the incompatibility message.
			setApplication(typeof(ReflectorService).Assembly.Location);

			shell.Execute("exec AlneRio.AlneRioAddIn.Reflector");

			Assert.Contains("Status: You appear to be using a version of .NET Reflector that AlneRio.Net isn't compatible with", output.ToString());
		}

		[Fact]
		public void GoToSourceCode_OpensTheCrefInTheIdeThroughTheAddIn()
		{
			Type utilities = Type.GetType("AlneRio.Reflector.VisualStudioUtilities, AlneRio.Reflector", true);

			utilities.GetMethod("GoToSourceCode", new Type[] { typeof(EnvDTE.DTE), typeof(string) }).Invoke(null, new object[] { shell.Ide, "M:Example.CalculatorTests.AddsTwoNumbers" });

			Assert.Contains("Document: " + Path.Combine(Example, "CalculatorTests", "CalculatorTests.cs"), output.ToString());
			Assert.Contains("Editor: " + Path.Combine(Example, "CalculatorTests", "CalculatorTests.cs") + "(8,15)", output.ToString());
		}
	}
}
