/*
 * Opens the add-in's option pages through the scripted shell and checks both directions: the
 * General page shows the values OptionPageProperties reads from the registry, OK writes changes
 * back and Cancel writes nothing, and the Test Runners page lists runners found in the registry.
 * RegistryEntries records each General value OK may write and restores it in Dispose, after the
 * shell has quit.
 */
using System;
using System.IO;
using AlneRio.Options;
using AlneRio.Tests.Coverage;
using DevEnv;
using Microsoft.Win32;
using Xunit;

namespace AlneRio.Tests.Options
{
	/// <summary>Tools > Options in the stand-in IDE: the pages that AlneRio.AddIn names, on the options that OptionPageProperties stores.</summary>
	public class OptionsDialogTests : IDisposable
	{
		private const string General = OptionPageProperties.OptionsRegistryRoot + @"\" + OptionPageProperties.GeneralCategory;
		private readonly IdeText output = new IdeText();
		private readonly string setupState = Path.Combine(Path.GetTempPath(), "AlneRio.Tests.Options-" + Guid.NewGuid() + ".txt");
		private readonly RegistryEntries registry = new RegistryEntries();
		private readonly OptionPageProperties properties = new OptionPageProperties(OptionPageProperties.OptionsRegistryRoot);
		private readonly Shell shell;

		public OptionsDialogTests()
		{
			// OK writes every value of the page: each is put back afterwards.
			foreach (string name in new string[] { OptionPageProperties.HideOutputValueName, OptionPageProperties.CategoriesFilterValueName, OptionPageProperties.CategoriesValueName,
				OptionPageProperties.CacheProcessValueName, OptionPageProperties.ActivateOutputWindowValueName, OptionPageProperties.AnyCPU32BitValueName })
				registry.Set(Registry.CurrentUser, General, name, null);
			shell = new Shell(new Ide(TextWriter.Synchronized(output)), setupState);
			shell.LoadAddIns(new string[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlneRio.AddIn") });
		}

		public void Dispose()
		{
			shell.Quit();
			File.Delete(setupState);
			registry.Dispose();
		}

		[Fact]
		public void GeneralPage_ShowsTheStoredValuesAndOkStoresAChange()
		{
			// Stored before the page opens so the values it first shows can be checked.
			properties.HideOutput = false;
			properties.CategoriesFilter = "exclude";

			shell.Execute("options General");
			shell.Execute("option HideOutputCheckBox true");
			shell.Execute("option includeCategoriesRadioButton true");
			shell.Execute("ok");

			// These are the values shown on opening, False and exclude, not the changes made
			// afterwards.
			Assert.Contains("HideOutputCheckBox = False", output.ToString());
			Assert.Contains("excludeCategoriesRadioButton = True", output.ToString());
			Assert.True(properties.HideOutput);
			// The include radio button is stored as the string include.
			Assert.Equal("include", properties.CategoriesFilter);
		}

		[Fact]
		public void Cancel_StoresNothing()
		{
			properties.HideOutput = false;

			shell.Execute("options General");
			shell.Execute("option HideOutputCheckBox true");
			shell.Execute("cancel");

			// Still false, since cancel discards the checkbox change.
			Assert.False(properties.HideOutput);
		}

		[Fact]
		public void TestRunnersPage_ListsTheRegisteredRunners()
		{
			// The runner entries exist only inside the using block and are removed once the page
			// has been shown and cancelled.
			using (new RegistryEntries()
				.Set(Registry.CurrentUser, @"SOFTWARE\TortaTec\AlneRio.NET\TestRunners\Options Test Runner", null, "10")
				.Set(Registry.CurrentUser, @"SOFTWARE\TortaTec\AlneRio.NET\TestRunners\Options Test Runner", "TargetFrameworkAssemblyName", "options.test.framework")
				.Set(Registry.CurrentUser, @"SOFTWARE\TortaTec\AlneRio.NET\TestRunners\Options Test Runner", "FriendlyName", "Options Test Runner"))
			{
				shell.Execute("options Test Runners");
				shell.Execute("cancel");
			}

			// The row joins the friendly name and target framework assembly with bars, followed by
			// a third column printed as *.
			Assert.Contains("dataGridView1: Options Test Runner | options.test.framework | *", output.ToString());
		}
	}
}
