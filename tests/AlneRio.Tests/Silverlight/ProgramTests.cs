/*
 * These tests start the two programs as child processes, each with its own Mono registry folder,
 * and check their exit codes and messages. One test instead builds each program's executor by
 * reflection and hands it an empty WebBrowser, so it can check the exit code left when the page's
 * script can't be called. The last test checks the page files that appear beside the packed .xap.
 */
using System;
using System.IO;
using System.Reflection;
using SilverlightExecute.TestRunner;
using Xunit;

namespace AlneRio.Tests.Silverlight
{
	/// <summary>SilverlightExecute.TestRunner.exe &lt;assembly&gt; &lt;cref&gt; and SilverlightExecute.exe &lt;exe&gt; [args].</summary>
	public class ProgramTests
	{
		[Fact]
		public void UsageErrors()
		{
			// The registry holds a plug-in registration here, so both usage errors must come from
			// missing arguments and not from a missing Silverlight version.
			string registry = Programs.Registry("4.0.60310.0"), output;
			Assert.Equal(1, Programs.Run(Programs.TestRunnerExe, registry, out output, "Tests.dll"));
			Assert.Equal("Please specify a .NET assembly and cref.", output);
			Assert.Equal(1, Programs.Run(Programs.ExecuteExe, registry, out output));
			Assert.Equal("Please specify a .NET executable file.", output);
		}

		[Fact]
		public void NoSilverlightRegistered()
		{
			string output;
			// Registry(null) makes an empty registry folder, so the plug-in lookup fails before
			// the assembly or cref are used.
			Assert.Equal(1, Programs.Run(Programs.TestRunnerExe, Programs.Registry(null), out output, ProxyApplicationTests.ExampleFile, "M:A.B"));
			Assert.Equal("Couldn't find Silverlight version", output);
		}

		/// <summary>
		/// The page's script can't be called in a WebBrowser that holds no page (Mono's loads none), as when the test page
		/// fails to load: the programs' exit code is no success.
		/// </summary>
		[Fact]
		public void AScriptCallThatFailsIsNoSuccess()
		{
			// Passing true throws if the Windows Forms assembly can't be loaded, so the test can't
			// go on with a null type.
			Type webBrowserType = Type.GetType("System.Windows.Forms.WebBrowser, System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", true);
			Assert.NotEqual(0, documentCompleted(typeof(SilverlightTestRunner).Assembly.GetType("SilverlightExecute.TestRunner.SilverlightExecutor", true), webBrowserType, "Tests.dll", "M:A.B"));
			// The Execute program's executor is reached by loading its assembly from the bin path;
			// the TestRunner's is reached through the referenced assembly.
			Assert.NotEqual(0, documentCompleted(Assembly.LoadFrom(Programs.ExecuteExe).GetType("SilverlightExecute.SilverlightExecutor", true), webBrowserType, "Example.exe"));
		}

		private static int documentCompleted(Type executorType, Type webBrowserType, params object[] args)
		{
			// NonPublic is included because the constructor, method and field read below are
			// reached without regard to their access.
			BindingFlags instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			using (IDisposable executor = (IDisposable)Activator.CreateInstance(executorType, instance, null, args, null))
			using (IDisposable webBrowser = (IDisposable)Activator.CreateInstance(webBrowserType)) {
				// The fresh WebBrowser holds no page, so the script call has nothing to run in;
				// null fills the second argument.
				executorType.GetMethod("documentCompleted", instance).Invoke(executor, new object[] { webBrowser, null });
				// exitCode is read after the handler returns, since that is where the handler
				// leaves its outcome.
				return (int)executorType.GetField("exitCode", instance).GetValue(executor);
			}
		}

		[Fact]
		public void ExecutePacksTheProgramBesideIt()
		{
			// A fresh folder keeps the .xap and page files beside this copy, away from the shared
			// example build.
			string exe = Path.Combine(Programs.NewFolder(), "SilverlightExample.exe");
			File.Copy(ProxyApplicationTests.ExampleFile, exe);
			// RunToXap returns as soon as the .xap holds its manifest and kills the program, so
			// only files written by then are checked.
			string xap = Programs.RunToXap(Programs.ExecuteExe, Programs.Registry("4.0.60310.0"), exe, "a", "b");
			Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(xap), "Default.html")));
			Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(xap), "Silverlight.js")));
		}
	}
}
