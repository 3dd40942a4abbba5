/*
 * Runs the NUnitGui command after registering an application name and path under the current
 * user's NUnit runner key, which RegistryEntries restores on Dispose. With the TestGui program as
 * the path, the command is expected to start it on the selected project's assembly, which the
 * program reports by writing to the file named in TESTGUI_LOG. With no path, the command is listed
 * as hidden.
 */
using System;
using System.IO;
using AlneRio.Tests.Coverage;
using DevEnv;
using Microsoft.Win32;
using Xunit;

namespace AlneRio.Tests.Gui
{
	/// <summary>The add-in's NUnit GUI command (GuiApplicationTarget, applicationName "NUnit") in the stand-in IDE on the example solution.</summary>
	public class GuiRunnerTests : IDisposable
	{
		static readonly string Example = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "example"));
		static readonly string TestGui = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "bin", "stubs", "TestGui", "TestGui.exe"));
		const string NUnitKey = @"SOFTWARE\TortaTec\AlneRio.NET\TestRunners\NUnit";

		private readonly IdeText output = new IdeText();
		private readonly string setupState = Path.Combine(Path.GetTempPath(), "AlneRio.Tests.Gui-" + Guid.NewGuid() + ".txt");
		private readonly string log = Path.Combine(Path.GetTempPath(), "AlneRio.Tests.Gui-" + Guid.NewGuid() + ".log");
		private readonly RegistryEntries registry = new RegistryEntries();
		private Shell shell;

		private void start(string application)
		{
			// A null application deletes the Application value, leaving only ApplicationName
			// registered.
			registry.Set(Registry.CurrentUser, NUnitKey, "ApplicationName", "NUnit").Set(Registry.CurrentUser, NUnitKey, "Application", application);
			Ide ide = new Ide(TextWriter.Synchronized(output));
			ide.OpenSolution(Path.Combine(Example, "Example.sln"));
			shell = new Shell(ide, setupState);
			shell.LoadAddIns(new string[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlneRio.AddIn") });
		}

		public void Dispose()
		{
			// The shell quits before the registry values are put back, and the environment
			// variable is cleared so later tests don't inherit it.
			if (shell != null) shell.Quit();
			registry.Dispose();
			Environment.SetEnvironmentVariable("TESTGUI_LOG", null);
			File.Delete(setupState);
			File.Delete(log);
		}

		[Fact]
		public void NUnitGui_StartsTheRegisteredApplicationOnTheSelectedProjectsAssembly()
		{
			// The variable is set in this process before the command runs, so the program it
			// starts can inherit it.
			Environment.SetEnvironmentVariable("TESTGUI_LOG", log);
			start(TestGui);

			shell.Execute("select CalculatorTests");
			shell.Execute("exec AlneRio.AlneRioAddIn.NUnitGui");

			// This polls up to 300 times at 100 ms, about 30 seconds, because the program runs on
			// its own. If the log never appears, ReadAllText throws.
			for (int i = 0; i < 300 && !File.Exists(log); i++) System.Threading.Thread.Sleep(100);
			Assert.StartsWith("TestGui: " + Path.Combine(Example, "CalculatorTests", "bin", "Debug", "net48", "CalculatorTests.dll"), File.ReadAllText(log));
		}

		[Fact]
		public void NUnitGui_IsUnavailableWhenNoRunnerNamesAnApplication()
		{
			start(null);

			shell.Execute("commands");

			// "commands" lists each command with its caption and marks hidden ones.
			Assert.Contains("AlneRio.AlneRioAddIn.NUnitGui  \"NUnit GUI\"  (hidden)", output.ToString());
		}
	}
}
