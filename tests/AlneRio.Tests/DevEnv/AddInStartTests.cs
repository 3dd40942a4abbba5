/*
 * Starts the add-in the way the shell loads an .AddIn file, then checks what startup produces: the
 * named commands, the menus, command execution, and parts of the add-in's command-bar and service
 * plumbing. Each test gets a fresh Shell over an Ide writing into IdeText and a setup-state file
 * of its own, and Dispose quits the shell and deletes that file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using DevEnv;
using TortaTec.ManagedAddIns.CommandBars;
using TortaTec.ManagedAddIns.Services;
using Xunit;

namespace AlneRio.Tests.DevEnv
{
	/// <summary>The add-in started as Visual Studio starts it: from AlneRio.AddIn, with its AlneRio.dll.config.</summary>
	public class AddInStartTests : IDisposable
	{
		private readonly IdeText output = new IdeText();
		/// <summary>
		/// The Guid in the name keeps repeated or parallel test instances from sharing a
		/// setup-state file.
		/// </summary>
		private readonly string setupState = Path.Combine(Path.GetTempPath(), "AlneRio.Tests.DevEnv-" + Guid.NewGuid() + ".txt");
		private readonly Shell shell;

		public AddInStartTests()
		{
			shell = new Shell(new Ide(TextWriter.Synchronized(output)), setupState);
			// Loading happens in the constructor, so every test sees what the add-in's start
			// registered.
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
			// All sixteen command names must be registered under the AlneRio.AlneRioAddIn prefix.
			// The word "failed" anywhere in the output means some part of startup reported a
			// failure.
			foreach (string name in new string[] { "RunTests", "RepeatTestRun", "Abort", "Debugger", "TypeMock", "NCover", "TeamCoverage", "VSCoverage", "VSPerformance", "Silverlight", "NUnitGui", "Build", "GoToAssociatedCode", "GoToCref", "Reflector", "Help" })
				Assert.Contains("AlneRio.AlneRioAddIn." + name, names);
			Assert.DoesNotContain("failed", output.ToString());

			// "menus" prints each control with its command name, and "(hidden)" marks controls
			// that aren't shown.
			shell.Execute("menus");
			Assert.Contains("Run Test(s)  [AlneRio.AlneRioAddIn.RunTests]", output.ToString());
			Assert.Contains("Abort Test Run  [AlneRio.AlneRioAddIn.Abort] (hidden)", output.ToString());
		}

		[Fact]
		public void Exec_RunsTheCommandTargetOrReportsAnUnknownName()
		{
			shell.Execute("exec AlneRio.AlneRioAddIn.Help");
			// Both commands run before any assert, so the Help output and the unknown-name message
			// are both checked in the same output.
			shell.Execute("exec AlneRio.AlneRioAddIn.NoSuchCommand");

			Assert.Contains("Browser: http://www.product-help.example/addinhelp.htm", output.ToString());
			Assert.Contains("Unknown command 'AlneRio.AlneRioAddIn.NoSuchCommand'", output.ToString());
		}

		[Fact]
		public void FindControl_GivesNullWhenNoControlMatches()
		{
			CommandBarsService commandBars = (CommandBarsService) ((IServiceProvider) shell.Ide.AddIns[0].Object).GetService(typeof(CommandBarsService));
			// Reflection calls the CommandBarsFactory.Wrap method to wrap the Ide's command bars
			// directly, without the add-in's service. Type.Missing fills the optional arguments,
			// so only the tag is used to search.
			ICommandBars dteBars = (ICommandBars) typeof(CommandBarsService).Assembly.GetType("TortaTec.ManagedAddIns.CommandBars.CommandBarsFactory").GetMethod("Wrap").Invoke(null, new object[] { shell.Ide });

			Assert.Null(commandBars.FindCommandBar("Code Window").FindControl(Type.Missing, Type.Missing, "no such tag", Type.Missing, true));
			Assert.Null(dteBars.FindControl(Type.Missing, Type.Missing, "no such tag", Type.Missing));
		}

		[Fact]
		public void ServiceContainer_SitesAComponentThatACallbackCreates()
		{
			using (ResolvingServiceContainer container = new ResolvingServiceContainer())
			{
				// The service is registered as a creation callback, and the test checks that the
				// container sites the component it creates with itself as the Container.
				container.AddService(typeof(Component), delegate { return new Component(); });
				IComponent service = (IComponent) ((IServiceProvider) container).GetService(typeof(Component));

				Assert.NotNull(service.Site);
				Assert.Same(container, service.Site.Container);
			}
		}
	}
}
