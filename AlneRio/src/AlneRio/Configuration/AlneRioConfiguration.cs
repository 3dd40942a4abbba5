/*
 * Builds the sorted list of test runners from the registry when constructed and exposes it as an
 * array under an XML root named configuration. LoadTestRunners reads the per-user key first and
 * then the machine key. It appends every subkey that TestRunnerInfo.Create accepts into one list
 * before sorting, so a runner present in both hives appears twice. The static test method only
 * traces each runner's fields.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace AlneRio.Configuration {
	/* An example XML file:
<?xml version="1.0" encoding="utf-8" ?>
<configuration>
	<TestRunner>
		<FriendlyName>NUnit 2.2.2</FriendlyName>
		<AssemblyPath>AlneRio.TestRunner.NUnit22.dll</AssemblyPath>
		<TypeName>AlneRio.TestRunner.NUnit22.NUnitTestRunner</TypeName>
	</TestRunner>
	<TestRunner>
		<FriendlyName>NUnit 2.2.1</FriendlyName>
		<AssemblyPath>AlneRio.TestRunner.NUnit22.dll</AssemblyPath>
		<TypeName>AlneRio.TestRunner.NUnit22.NUnitTestRunner</TypeName>
	</TestRunner>
</configuration>
	*/
	[XmlRoot("configuration")]
	public class AlneRioConfiguration {
		/// <summary>
		/// The location in the registry containing the Test Runners
		/// used by AlneRio.Net.
		/// </summary>
		public const string RegistryName = @"SOFTWARE\TortaTec\AlneRio.NET\TestRunners";

		public TestRunnerInfo[] TestRunners;

		public AlneRioConfiguration() {
			TestRunners = LoadTestRunners(RegistryName);
		}

		static void test() {
			var config = new AlneRioConfiguration();
			foreach (var testRunner in config.TestRunners) {
				System.Diagnostics.Trace.WriteLine(testRunner.Name, "Name");
				System.Diagnostics.Trace.WriteLine(testRunner.AssemblyFullPath, "AssemblyFullPath");
				System.Diagnostics.Trace.WriteLine(testRunner.TypeName, "TypeName");
				System.Diagnostics.Trace.WriteLine(testRunner.TestRunnerType, "TestRunnerType");
				System.Diagnostics.Trace.WriteLine(testRunner.Application, "Application");
				System.Diagnostics.Trace.WriteLine(testRunner.Priority, "Priority");
				if (testRunner.TargetFramework == null) continue;
				System.Diagnostics.Trace.WriteLine(testRunner.TargetFramework.AssemblyName, "TargetFrameworkAssemblyName");
				System.Diagnostics.Trace.WriteLine("");
			}
		}

		public static TestRunnerInfo[] LoadTestRunners(string registryName) {
			var testRunners = new ArrayList();
			using (var testRunnersKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(registryName)) {
				if (testRunnersKey != null) addTestRunners(testRunnersKey, testRunners);
			}
			var machineRegistryName = registryName;
			// An 8-byte pointer means a 64-bit process, so the machine key is read from the
			// Wow6432Node view: each SOFTWARE\ segment gains Wow6432Node\. The per-user key above
			// keeps the plain path.
			if (Marshal.SizeOf(typeof(IntPtr)) == 8) {
				machineRegistryName = machineRegistryName.Replace(@"SOFTWARE\", @"SOFTWARE\Wow6432Node\");
			}
			using (var testRunnersKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(machineRegistryName)) {
				if (testRunnersKey != null) addTestRunners(testRunnersKey, testRunners);
			}
			// Sorting uses TestRunnerInfo's IComparable: ascending priority, with ties ordered by
			// name, so runners without a priority value (-1) come first.
			testRunners.Sort();
			return (TestRunnerInfo[])testRunners.ToArray(typeof(TestRunnerInfo));
		}

		static void addTestRunners(Microsoft.Win32.RegistryKey testRunnersKey, ArrayList testRunnerList) {
			var names = testRunnersKey.GetSubKeyNames();
			foreach (var name in names) {
				var testRunnerKey = testRunnersKey.OpenSubKey(name);
				using(testRunnerKey) {	
					// Create returns null for a subkey whose default value is not an integer; such
					// runners are skipped rather than failing the whole load.
					var testRunner = TestRunnerInfo.Create(testRunnerKey, name);
					if (testRunner != null) testRunnerList.Add(testRunner);
				}
			}
		}
	}
}
