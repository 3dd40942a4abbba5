/*
 * For each reference of a VSProject that has a "<assembly path>.tdnet" file beside it, loads test
 * runner settings and writes them under a current-user registry subkey named after that file.
 * Dispose deletes every subkey recorded, so the registrations last only as long as the object.
 * Failures for one reference or one deletion are traced and skipped; other project types register
 * nothing.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using EnvDTE;
using Microsoft.Win32;
using VSLangProj;
using PrivateConfiguration=AlneRio.Configuration;

namespace AlneRio.Services.TestRunner {
	public class AutoRegisterFrameworks : IDisposable {
		/// <summary>
		/// Names of subkeys written, kept so Dispose can delete exactly those.
		/// </summary>
		private readonly IList subkeys = new ArrayList();

		public AutoRegisterFrameworks(Project project) {
			VSProject vsproject = project.Object as VSProject;
			if (vsproject == null)
				return;

			foreach (Reference reference in vsproject.References) {
				try {
					registerTestRunner(reference); 
				} catch (Exception ex) {
					Trace.WriteLine(ex);
				}
			}
		}

		void registerTestRunner(Reference reference) {
			string originalAssemblyPath = reference.Path;
			string configurationPath = originalAssemblyPath + ".tdnet";
			if (! File.Exists(configurationPath))
				return;

			string originalNameAndVersion = reference.Name + ", Version=" + reference.Version;

			PrivateConfiguration.TargetFrameworkInfo frameworkInfo = new PrivateConfiguration.TargetFrameworkInfo(originalNameAndVersion);
			PrivateConfiguration.TestRunnerInfo testRunnerInfo = PrivateConfiguration.TestRunnerInfo.Load(configurationPath, frameworkInfo);

			string fileName = Path.GetFileName(configurationPath);
			// The subkey is named by the configuration file name alone, so references with the
			// same file name share one key.
			string subkeyName = Path.Combine(@"SOFTWARE\TortaTec\AlneRio.NET\TestRunners", fileName);
			using (RegistryKey subkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subkeyName)) {
				PrivateConfiguration.TestRunnerInfo.Write(subkey, testRunnerInfo);
				subkeys.Add(subkeyName);
			}
		}

		/// <summary>
		/// Clean up the registration.
		/// </summary>
		public void Dispose() {
			foreach (string subkey in subkeys) {
				try {
					Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(subkey);
				} catch (Exception e) {
					Trace.WriteLine(e);
				}
			}
		}
	}
}
