/*
 * Loads the AlneRio.Reflector add-in and Reflector's own add-in file into a shell over an IDE
 * model, then checks the order of buttons on the Code Window command bar. The setup-state file and
 * the registered add-in file are created by the run and deleted in the finally block, even when
 * loading or the assertion throws.
 */
using System;
using System.IO;
using AlneRio.Services.Reflector;
using DevEnv;
using Microsoft.VisualStudio.CommandBars;
using Xunit;

namespace AlneRio.Tests.Reflector
{
	/// <summary>AlneRio.Reflector's CodeMenuTweak started from its .AddIn in the stand-in IDE, with Reflector Pro's add-in registered as the options page does.</summary>
	public class CodeMenuTweakTests
	{
		static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

		[Fact]
		public void ReflectorProsButtonComesRightAfterGoToDefinition()
		{
			string setupState = Path.Combine(Path.GetTempPath(), "AlneRio.Tests.CodeMenuTweak-" + Guid.NewGuid() + ".txt");
			string addInFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "MSEnvShared", "Addins", "RedGate.Reflector.Addin.Connect.AddIn");
			ReflectorService.Utilities.RegisterApplication(Path.Combine(Bin, "Reflector.exe"));
			Shell shell = new Shell(new Ide(new IdeText()), setupState);
			try
			{
				shell.LoadAddIns(new string[] { Path.Combine(Bin, "AlneRio.Reflector.AddIn"), addInFile });

				CommandBarControls codeWindow = ((CommandBars) shell.Ide.CommandBars)["Code Window"].Controls;
				// Command bar controls are indexed from 1, so the search starts there and steps
				// forward to the Go To Definition button; the control right after it must be
				// Reflector's jump command.
				int goToDefinition = 1;
				while (((IdeCommandBarButton) codeWindow[goToDefinition]).Command.Name != "Edit.GoToDefinition") goToDefinition++;
				Assert.Equal("RedGate.Reflector.Addin.Connect.Reflector_JumpToDefinition", ((IdeCommandBarButton) codeWindow[goToDefinition + 1]).Command.Name);
			}
			finally
			{
				shell.Quit();
				File.Delete(setupState);
				File.Delete(addInFile);
			}
		}
	}
}
