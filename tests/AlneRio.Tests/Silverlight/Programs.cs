using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace AlneRio.Tests.Silverlight
{
	/// <summary>
	/// Starts SilverlightExecute's and SilverlightExecute.TestRunner's programs as a user does, with the machine registry of Mono (MONO_REGISTRY_PATH) in a
	/// folder of the test's own, holding the Silverlight plug-in's registration or not.
	/// </summary>
	internal static class Programs
	{
		private static readonly string testBin = Path.GetDirectoryName(new Uri(typeof(Programs).Assembly.CodeBase).LocalPath);
		internal static readonly string TestRunnerExe = Path.Combine(testBin, "SilverlightExecute.TestRunner.exe");
		internal static readonly string ExecuteExe = Path.GetFullPath(Path.Combine(testBin, "../../../bin/SilverlightExecute.exe"));

		internal static string NewFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "AlneRio.Tests.Silverlight-" + Guid.NewGuid());
			Directory.CreateDirectory(folder);
			return folder;
		}

		/// <summary>A Mono machine registry; with a version, it registers the plug-in's file under that version's folder.</summary>
		internal static string Registry(string version)
		{
			string registry = NewFolder();
			if (version != null) {
				string key = Path.Combine(registry, "LocalMachine/software/classes/clsid/{dfeaf541-f3e1-4c24-acac-99c30715084a}/inprocserver32");
				Directory.CreateDirectory(key);
				File.WriteAllText(Path.Combine(key, "values.xml"),
					"<values><value name=\"\" type=\"string\">/opt/Silverlight/" + version + "/npctrl.dll</value></values>");
			}
			return registry;
		}

		internal static Process Start(string exe, string registry, params string[] args)
		{
			ProcessStartInfo startInfo = new ProcessStartInfo(exe, string.Join(" ", Array.ConvertAll(args, a => '"' + a + '"')));
			startInfo.UseShellExecute = false;
			startInfo.RedirectStandardOutput = true;
			startInfo.RedirectStandardError = true;
			startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
			return Process.Start(startInfo);
		}

		/// <summary>Runs the program to its end: exit code and standard output.</summary>
		internal static int Run(string exe, string registry, out string output, params string[] args)
		{
			using (Process process = Start(exe, registry, args)) {
				output = process.StandardOutput.ReadToEnd().Trim();
				process.StandardError.ReadToEnd();
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		/// <summary>
		/// Runs the program until it has written the .xap beside the assembly and waits on the page in the WebBrowser
		/// (which Mono cannot load), then ends it; returns the .xap's path.
		/// </summary>
		internal static string RunToXap(string exe, string registry, string assemblyFile, params string[] args)
		{
			string xap = Path.Combine(Path.GetDirectoryName(assemblyFile), "SilverlightExecute.ProxyApplication.xap");
			string[] all = new string[args.Length + 1];
			all[0] = assemblyFile;
			args.CopyTo(all, 1);
			using (Process process = Start(exe, registry, all)) {
				try {
					for (int i = 0; i < 600 && !process.HasExited; i++) {
						Thread.Sleep(100);
						try {
							using (ZipArchive zip = ZipFile.OpenRead(xap)) {
								if (zip.GetEntry("AppManifest.xaml") != null) return xap;
							}
						} catch (IOException) {
						} catch (InvalidDataException) {
						}
					}
					throw new InvalidOperationException("No .xap; output: " + process.StandardOutput.ReadToEnd());
				} finally {
					if (!process.HasExited) process.Kill();
				}
			}
		}
	}
}
