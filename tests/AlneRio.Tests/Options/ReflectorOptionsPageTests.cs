/*
 * Checks the Reflector page's Unregister button against a Reflector.exe path stored in the current
 * user's options and an add-in file under the roaming application data folder. The constructor
 * stores the path and registers the application so the add-in file exists before any test, then
 * loads the add-in; Dispose quits, deletes the add-in file and restores the registry. Unregister
 * clears the stored application either way and removes the add-in file only with the checkbox on.
 */
using System;
using System.IO;
using AlneRio.Options;
using AlneRio.Services.Reflector;
using AlneRio.Tests.Coverage;
using DevEnv;
using Microsoft.Win32;
using Xunit;

namespace AlneRio.Tests.Options
{
	/// <summary>Tools > Options > AlneRio.NET > Reflector in the stand-in IDE: the stored Reflector application, Unregister and the Reflector Pro add-in file.</summary>
	public class ReflectorOptionsPageTests : IDisposable
	{
		private readonly IdeText output = new IdeText();
		private readonly string setupState = Path.Combine(Path.GetTempPath(), "AlneRio.Tests.Options-" + Guid.NewGuid() + ".txt");
		private readonly string reflector = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Reflector.exe");
		/// <summary>
		/// A per-user file outside the test folders, deleted in Dispose whatever the test did;
		/// File.Delete does nothing if it is already gone.
		/// </summary>
		private readonly string addInFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "MSEnvShared", "Addins", "RedGate.Reflector.Addin.Connect.AddIn");
		private readonly RegistryEntries registry = new RegistryEntries();
		private readonly Shell shell;

		public ReflectorOptionsPageTests()
		{
			registry.Set(Registry.CurrentUser, OptionPageProperties.OptionsRegistryRoot + @"\" + OptionPageProperties.ReflectorCategory, OptionPageProperties.ReflectorValueName, reflector);
			ReflectorService.Utilities.RegisterApplication(reflector);
			shell = new Shell(new Ide(TextWriter.Synchronized(output)), setupState);
			shell.LoadAddIns(new string[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlneRio.AddIn") });
		}

		public void Dispose()
		{
			shell.Quit();
			File.Delete(setupState);
			File.Delete(addInFile);
			registry.Dispose();
		}

		[Fact]
		public void Unregister_ClearsTheStoredApplicationAndRemovesTheReflectorProAddIn()
		{
			// Precondition: registration wrote the add-in file pointing at this Reflector.exe.
			Assert.Contains("<Assembly>" + reflector + "</Assembly>", File.ReadAllText(addInFile));

			shell.Execute("options Reflector");
			shell.Execute("option reflectorProCheckBox true");
			shell.Execute("click unregisterButton");
			shell.Execute("ok");

			// The page opened showing the stored path, even though Unregister cleared it
			// afterwards.
			Assert.Contains("installDirectoryTextBox = \"" + reflector + "\"", output.ToString());
			Assert.Null(new OptionPageProperties(OptionPageProperties.OptionsRegistryRoot).ReflectorApplication);
			Assert.False(File.Exists(addInFile));
		}

		[Fact]
		public void Unregister_WithoutTheCheckBox_KeepsTheReflectorProAddIn()
		{
			shell.Execute("options Reflector");
			shell.Execute("option reflectorProCheckBox false");
			shell.Execute("click unregisterButton");
			shell.Execute("ok");

			Assert.Null(new OptionPageProperties(OptionPageProperties.OptionsRegistryRoot).ReflectorApplication);
			// Without the checkbox only the stored path is cleared; the file from the constructor
			// remains.
			Assert.True(File.Exists(addInFile));
		}
	}
}
