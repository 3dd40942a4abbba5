/*
 * Profiles a test pass in three steps that must come in order. RunStarted starts the collector and
 * fixes the report path in reportFile. Run instruments the tests and executes them in a child
 * process. RunFinnished shuts the collector down and opens the file at that path. Run reaches the
 * child through ProcessInvoker, which calls the static run method there with the listeners'
 * remoting URLs, so test events flow back across processes. testRunnerProcess is set only while
 * the child runs, which lets Abort kill it.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;

using EnvDTE;
using Microsoft.Win32;
using TortaTec.PEToolkit;

using AlneRio.Services;
using AlneRio.TestRunner.Framework;
using AlneRio.TestRunner.Server;
using Process = System.Diagnostics.Process;

namespace AlneRio.TestRunner.VSPerf {
	/// <summary>
	/// Runs the tests under the Visual Studio profiling tools: VSInstr instruments every assembly of the test folder
	/// that has a .pdb, sn skips their strong-name check while the tests run out of process, and VSPerfCmd collects
	/// from the first run of a pass (/START ... /OUTPUT) to its end (/SHUTDOWN); then the report (.coverage or .vsp)
	/// opens in Visual Studio. A subclass names the extension, the tools' arguments and the profiler's environment.
	/// </summary>
	public abstract class VSPerfTestRunner : Component, ITestRunner, ITestRunnerListener, IDynamicTestRunner {
		/// <summary>
		/// Fetched from the site when Site is set; every availability check, tool lookup and report
		/// step reads it, so the component must be sited first.
		/// </summary>
		private DTE dte;
		private string extension;
		/// <summary>
		/// Non-null only while the child test process runs; the finally block resets it even if
		/// Process.Start throws.
		/// </summary>
		private Process testRunnerProcess;
		/// <summary>
		/// Written by RunStarted and read by RunFinnished: the collector's output base path plus
		/// "." and extension.
		/// </summary>
		private string reportFile;

		/// <summary>
		/// extension has no leading dot; RunStarted adds one when it predicts the report file name.
		/// </summary>
		protected VSPerfTestRunner(string extension) {
			this.extension = extension;
		}

		/// <summary>
		/// Gets the DTE version string and the child's environment, and runs before the child
		/// process starts.
		/// </summary>
		protected abstract void SetEnvironmentVariables(string dteVersion, StringDictionary environmentVariables);

		/// <summary>
		/// Each returned element is quoted separately by execute, so the elements need no quoting
		/// of their own.
		/// </summary>
		protected abstract string[] GetVSInstrArguments(string assemblyFile);

		/// <summary>
		/// outputFile is the report path without its extension.
		/// </summary>
		protected abstract string[] GetVSPerfCmdArguments(string outputFile);

		public override ISite Site {
			get { return base.Site; }
			set {
				base.Site = value;
				// GetService answers through the new site, so dte exists only once a site is set;
				// setting null keeps the previous dte.
				if (value != null) dte = (DTE) GetService(typeof(DTE));
			}
		}

		public bool Available {
			get { return unavailableReason() == null; }
		}

		/// <summary>
		/// Checks run in order and the first failure's message wins, or null when all pass; e.g.
		/// dte.Version "9.0" passes the first check because Version compares numerically, while
		/// "7.1" fails it.
		/// </summary>
		private string unavailableReason() {
			if (new Version(dte.Version) < new Version("8.0")) return "Profiling is only available on Visual Studio 2005 or later.";
			if (dte.Edition != "Enterprise") return "Profiling is only available on Visual Studio Team editions.";
			if (findPerformanceToolsDir() == null) return "Profiling is only available when the Visual Studio 'Performance Tools' are installed.";
			if (findSdkBinDir() == null) return "Profiling is only available when the .NET SDK is installed.";
			WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
			if (!principal.IsInRole(WindowsBuiltInRole.Administrator)) return "Profiling is only available to users in Administrator role.";
			return null;
		}

		/// <summary>
		/// Returns null without running anything when profiling is unavailable or no assembly has a
		/// .pdb; the reason is written to traceListener as INFO.
		/// </summary>
		public TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath) {
			string reason = unavailableReason();
			if (reason != null) {
				traceListener.WriteLine(reason, "INFO");
				return null;
			}

			// Only the test assembly's own folder is searched.
			string[] assembliesToInstrument = findAssembliesWithPdb(Path.GetDirectoryName(assemblyPath));
			if (assembliesToInstrument.Length == 0) {
				traceListener.WriteLine("Profiling only works with assemblies that have PDB information.", "INFO");
				return null;
			}
			string vsInstr = Path.Combine(findPerformanceToolsDir(), "VSInstr.exe");
			// VSInstr's output is echoed to the trace listener; its exit code is not checked, so a
			// failed instrumentation does not stop the run.
			foreach (string assemblyFile in assembliesToInstrument)
				execute(traceListener, vsInstr, GetVSInstrArguments(assemblyFile));

			string sn = Path.Combine(findSdkBinDir(), "sn.exe");
			execute(traceListener, sn, new string[] { "-Vr", "*" });
			// The finally block runs sn -Vu * even when the run throws, so verification is skipped
			// only while the child runs.
			try {
				return runOutOfProc(testListener, traceListener, assemblyPath, testPath);
			}
			finally {
				execute(traceListener, sn, new string[] { "-Vu", "*" });
			}
		}

		/// <summary>
		/// Both listeners must be MarshalByRefObject so that URLs for them can be built; the last
		/// run argument, the config path, stays null.
		/// </summary>
		private TestRunResult runOutOfProc(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath) {
			string testListenerUrl = RemotingServicesUtilities.GetUrl((MarshalByRefObject) testListener);
			string traceListenerUrl = RemotingServicesUtilities.GetUrl((MarshalByRefObject) traceListener);
			// The delegate only yields the MethodInfo of the static run method for ProcessInvoker;
			// args matches run's five parameters in order.
			MethodInfo method = new RunDelegate(run).Method;
			object[] args = new object[] { testListenerUrl, traceListenerUrl, assemblyPath, testPath, null };

			// The child's bitness follows the test assembly's image.
			using (ProcessInvoker invoker = new ProcessInvoker(ImageUtilities.Is32Bit(assemblyPath), null, method, args)) {
				ProcessStartInfo startInfo = invoker.StartInfo;
				startInfo.UseShellExecute = false;
				startInfo.CreateNoWindow = true;
				// ComPlus_Version is set to the runtime version of this process; run clears it
				// again as its first step inside the child.
				startInfo.EnvironmentVariables["ComPlus_Version"] = RuntimeEnvironment.GetSystemVersion();
				SetEnvironmentVariables(dte.Version, startInfo.EnvironmentVariables);
				TypeMockService typeMockService = (TypeMockService) GetService(typeof(TypeMockService));
				// The service runs after SetEnvironmentVariables, so its changes to the variables
				// come last.
				if (typeMockService != null) typeMockService.DynamicallyDisable(startInfo.EnvironmentVariables, assemblyPath);

				try {
					testRunnerProcess = Process.Start(startInfo);
					testRunnerProcess.WaitForExit();
				}
				finally {
					testRunnerProcess = null;
				}
			}

			// IsSuccess is set whatever the child's exit code; test outcomes reach the caller only
			// through the remote testListener.
			TestRunResult result = new TestRunResult();
			result.IsExecuted = true;
			result.IsSuccess = true;
			return result;
		}

		private delegate void RunDelegate(string testListenerUrl, string traceListenerUrl, string assemblyPath, string testPath, string testRunnerConfigPath);

		/// <summary>
		/// Runs inside the child process: it registers a channel, reconnects to both listeners by
		/// URL and blocks until the ServerTestRunner finishes.
		/// </summary>
		private static void run(string testListenerUrl, string traceListenerUrl, string assemblyPath, string testPath, string testRunnerConfigPath) {
			Environment.SetEnvironmentVariable("ComPlus_Version", null);
			RemotingServicesUtilities.EnsureChannelRegistered();
			ITestListener testListener = (ITestListener) Activator.GetObject(typeof(ITestListener), testListenerUrl);
			ITraceListener traceListener = (ITraceListener) Activator.GetObject(typeof(ITraceListener), traceListenerUrl);
			new ServerTestRunner(testRunnerConfigPath).Run(testListener, traceListener, assemblyPath, testPath);
		}

		/// <summary>
		/// Does nothing when no child runs; errors such as the process having already exited are
		/// traced and swallowed.
		/// </summary>
		public void Abort() {
			try {
				if (testRunnerProcess != null) testRunnerProcess.Kill();
			}
			catch (Exception exception) {
				Trace.WriteLine(exception);
			}
		}

		/// <summary>
		/// The "u" time format contains colons, which are replaced with underscores because ':' is
		/// not allowed in file names.
		/// </summary>
		public void RunStarted(object sender, EventArgs e) {
			if (!Available) return;
			string reportDir = Path.Combine(Path.GetTempPath(), Path.Combine("TortaTec", Path.Combine("AlneRio.NET 2.0", "Coverage")));
			Directory.CreateDirectory(reportDir);
			string solutionName = (string) dte.Solution.Properties.Item("Name").Value;
			string baseName = solutionName + "@" + DateTime.Now.ToString("u").Replace(':', '_');
			reportFile = Path.Combine(reportDir, baseName + "." + extension);
			// The collector gets the path without extension; reportFile takes for granted that the
			// file is written as that path plus "." plus extension.
			execute(null, vsPerfCmd(), GetVSPerfCmdArguments(Path.Combine(reportDir, baseName)));
		}

		public void RunFinnished(object sender, EventArgs e) {
			if (!Available) return;
			// The collector is shut down before the report is looked for; a missing report is only
			// traced.
			execute(null, vsPerfCmd(), new string[] { "/SHUTDOWN" });
			if (File.Exists(reportFile))
				dte.ItemOperations.OpenFile(reportFile, "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}");
			else Trace.WriteLine("Couldn't find the report at '" + reportFile + "'");
		}

		private string vsPerfCmd() {
			return Path.Combine(findPerformanceToolsDir(), "VSPerfCmd.exe");
		}

		/// <summary>
		/// Each .pdb counts only when a .dll or .exe of the same base name sits beside it, and the
		/// .dll is taken when both exist; e.g. Foo.pdb with Foo.dll yields Foo.dll.
		/// </summary>
		private static string[] findAssembliesWithPdb(string dir) {
			ArrayList list = new ArrayList();
			foreach (string pdbFile in Directory.GetFiles(dir, "*.pdb")) {
				string baseName = Path.Combine(dir, Path.GetFileNameWithoutExtension(pdbFile));
				if (File.Exists(baseName + ".dll")) list.Add(baseName + ".dll");
				else if (File.Exists(baseName + ".exe")) list.Add(baseName + ".exe");
			}
			return (string[]) list.ToArray(typeof(string));
		}

		/// <summary>
		/// Every argument is wrapped in quotes with inner quotes backslash-escaped, so {"-Vr","*"}
		/// becomes "-Vr" "*". Stdout is read to the end before WaitForExit so a full pipe cannot
		/// stall the tool. Every caller in this class discards the exit code.
		/// </summary>
		private static int execute(ITraceListener traceListener, string exeFile, string[] args) {
			string arguments = "";
			foreach (string arg in args)
				arguments += (arguments.Length > 0 ? " " : "") + '"' + arg.Replace("\"", "\\\"") + '"';
			ProcessStartInfo startInfo = new ProcessStartInfo(exeFile, arguments);
			startInfo.UseShellExecute = false;
			startInfo.CreateNoWindow = true;
			startInfo.RedirectStandardOutput = true;
			using (Process process = Process.Start(startInfo)) {
				string output = process.StandardOutput.ReadToEnd();
				if (traceListener != null) traceListener.WriteLine(output, "INFO");
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		// The Performance Tools lie two folders above Visual Studio's InstallDir (Common7\IDE).
		private string findPerformanceToolsDir() {
			// dte.RegistryRoot names a key under HKLM; a missing key or InstallDir value means no
			// tools.
			string installDir;
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(dte.RegistryRoot)) {
				if (key == null) return null;
				installDir = (string) key.GetValue("InstallDir");
			}
			if (installDir == null) return null;
			// E.g. InstallDir "...\Common7\IDE\" resolves to "...\Team Tools\Performance Tools",
			// returned as a full path only if that folder exists.
			string toolsDir = Path.Combine(installDir, Path.Combine("..", Path.Combine("..", Path.Combine("Team Tools", "Performance Tools"))));
			return Directory.Exists(toolsDir) ? Path.GetFullPath(toolsDir) : null;
		}

		/// <summary>
		/// Uses the .NET Framework key's v2.0 SDK root, else its v4.0 root, else the v6.0A Windows
		/// SDK tools folder; the root's bin folder must exist.
		/// </summary>
		private static string findSdkBinDir() {
			string baseDir = null;
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework")) {
				if (key != null) baseDir = (string) (key.GetValue("sdkInstallRootv2.0") ?? key.GetValue("SDKInstallRootv4.0"));
			}
			if (baseDir == null) {
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SDKs\Windows\v6.0A\WinSDKNetFxTools")) {
					if (key != null) baseDir = (string) key.GetValue("InstallationFolder");
				}
			}
			if (baseDir == null) return null;
			string binDir = Path.Combine(baseDir, "bin");
			return Directory.Exists(binDir) ? Path.GetFullPath(binDir) : null;
		}
	}
}
