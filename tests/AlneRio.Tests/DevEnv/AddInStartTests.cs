using System;
using System.Collections.Generic;
using System.IO;
using DevEnv;
using Xunit;

namespace AlneRio.Tests.DevEnv
{
	/// <summary>The add-in started as Visual Studio starts it: from AlneRio.AddIn, with its AlneRio.dll.config.</summary>
	public class AddInStartTests : IDisposable
	{
		private readonly IdeText output = new IdeText();
		private readonly string setupState = Path.Combine(Path.GetTempPath(), "AlneRio.Tests.DevEnv-" + Guid.NewGuid() + ".txt");
		private readonly Shell shell;

		public AddInStartTests()
		{
			shell = new Shell(new Ide(TextWriter.Synchronized(output)), setupState);
			shell.LoadAddIns(new string[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlneRio.AddIn") });
		}

		public void Dispose()
		{
			shell.Quit();
			File.Delete(setupState);
		}

		[Fact]
		public void Start_RegistersTheCommandsAndPutsThemOnTheMenus()
		{
			List<string> names = new List<string>();
			foreach (IdeCommand command in shell.Ide.IdeCommands) names.Add(command.Name);
			foreach (string name in new string[] { "RunTests", "RepeatTestRun", "Abort", "Debugger", "TypeMock", "NCover", "TeamCoverage", "VSCoverage", "VSPerformance", "Silverlight", "NUnitGui", "Build", "GoToAssociatedCode", "GoToCref", "Reflector", "Help" })
				Assert.Contains("AlneRio.AlneRioAddIn." + name, names);
			Assert.DoesNotContain("failed", output.ToString());

			shell.Execute("menus");
			Assert.Contains("Run Test(s)  [AlneRio.AlneRioAddIn.RunTests]", output.ToString());
			Assert.Contains("Abort Test Run  [AlneRio.AlneRioAddIn.Abort] (hidden)", output.ToString());
		}

		[Fact]
		public void Exec_RunsTheCommandTargetOrReportsAnUnknownName()
		{
			shell.Execute("exec AlneRio.AlneRioAddIn.Help");
			shell.Execute("exec AlneRio.AlneRioAddIn.NoSuchCommand");

			Assert.Contains("Browser: http://www.product-help.example/addinhelp.htm", output.ToString());
			Assert.Contains("Unknown command 'AlneRio.AlneRioAddIn.NoSuchCommand'", output.ToString());
		}
	}
}
