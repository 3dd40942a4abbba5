/*
 * Runs a test assembly under Visual Studio code coverage. It checks the environment, instruments
 * each assembly beside the tests that has a PDB, turns off strong-name verification, runs the
 * tests in a separate process and then restores verification. RunStarted and RunFinnished bracket
 * a whole test run by starting and shutting down the coverage monitor, then open the resulting
 * .coverage file in the IDE. The DTE taken when the component is sited supplies the version,
 * edition, registry root and solution name used throughout, so Site must be set before the other
 * members are used. Abort reaches the child process that Run waits on through the shared
 * testRunnerProcess field.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Security.Principal;

using EnvDTE;
using Microsoft.Win32;
using TortaTec.PEToolkit;

using AlneRio.Common;
using AlneRio.Framework;
using AlneRio.TestRunner.Framework;
using AlneRio.TestRunner.Server;
using ITestListener = AlneRio.TestRunner.Framework.ITestListener;
using ITestRunner = AlneRio.TestRunner.Framework.ITestRunner;
using Process = System.Diagnostics.Process;
using AlneRio.Services;

namespace AlneRio.TestRunner.Coverage {
	public class TeamCoverageTestRunner : Component, ITestRunner, ITestRunnerListener, IDynamicTestRunner {
		private DTE dte;
		/// <summary>
		/// Holds the child only while runOutOfProc waits on it, so Abort has something to kill;
		/// null at all other times.
		/// </summary>
		private  Process testRunnerProcess;
		/// <summary>
		/// Chosen by RunStarted and checked by RunFinnished, so the two calls must come as a pair.
		/// </summary>
		private string coverageFile;
		/// <summary>
		/// Filled lazily by the CoverageDir getter; RunStarted reads the field directly, which
		/// works because newCoverageFile goes through the getter first.
		/// </summary>
		private string coverageDir;

		#region Site

		public override ISite Site {
			get { return base.Site; }
			// Siting creates the temp coverage folder and fetches the DTE; unsiting with null
			// deletes old .coverage files, but only when this is the last Visual Studio process.
			set {
				base.Site = value;
				if (value != null) {
					createCoverageDir();
					dte = (DTE) GetService(typeof(DTE));
				}
				else clearCoverageDir();
			}
		}

		#endregion
		
		#region Available

		public bool Available {
			// Same checks as Run, in the same order, but without messages; any failed check makes
			// coverage unavailable.
			get {
				// Version compares field by field, so "9.0" passes and "7.1" fails.
				if (new Version(dte.Version) < new Version("8.0")) return false;
				if (dte.Edition != "Enterprise") return false;
				string perfToolsDir = findPerformanceToolsDir();			
				if (perfToolsDir == null) return false;
				string sdkBinDir = findSdkBinDir();
				if (sdkBinDir == null) return false;
                WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                if (!principal.IsInRole(WindowsBuiltInRole.Administrator)) return false; 
				return true;
			}
		}

		#endregion

		#region Run

		/// <summary>
		/// Returns null, after writing the reason to traceListener, when any prerequisite fails.
		/// </summary>
		public TestRunResult Run(ITestListener testListener, ITraceListener traceListener, 
			string assemblyPath, string testPath) {

			if (new Version(dte.Version) < new Version("8.0")) {
				traceListener.WriteLine ("Coverage support is only available on .NET 2.0");
				return null;
			}			
			if (dte.Edition != "Enterprise") {
				traceListener.WriteLine ("Coverage support is only available on Visual Studio Team editions.");
				return null;
			}
			string perfToolsDir = findPerformanceToolsDir();			
			if (perfToolsDir == null) {
				traceListener.WriteLine("Coverage support is only available when the Visual Studio 'Performance Tools' are installed.");
				return null; 
			}
			string sdkBinDir = findSdkBinDir();
			if (sdkBinDir == null) { 
				traceListener.WriteLine("Coverage support is only available when the .NET SDK is installed.");
				return null;
			}
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator)) {
				traceListener.WriteLine ("Coverage support is only available to users in Administrator role.");
				return null;
			}

			return executeWithCoverage (testListener, traceListener, 
				assemblyPath, testPath, 
				perfToolsDir, sdkBinDir);
		}

		private TestRunResult executeWithCoverage(ITestListener testListener, ITraceListener traceListener, 
			string assemblyPath, string testPath, 
			string toolsDir, string sdkBinDir) {

			string testDir = Path.GetDirectoryName(assemblyPath);
			// With no assembly that has a PDB beside it there is nothing to instrument, so the run
			// stops here.
			string [] assembliesToCover = findAssembliesToCover(testDir);
			if (assembliesToCover.Length == 0) {
				traceListener.WriteLine("Team Coverage only works with assemblies that have PDB information.");
				return null;
			}
			instrumentFiles (traceListener, assembliesToCover, toolsDir);

			string sn = Path.Combine(sdkBinDir, "sn.exe");
			// sn -Vr * skips strong-name verification for all assemblies, because instrumenting
			// rewrites the binaries and their signatures would no longer match.
			executeOutOfProc(traceListener, sn, new string [] { "-Vr", "*" }, true);

			// The finally block runs sn -Vu * so verification is switched back on even when the
			// run throws.
			try {
				return runOutOfProc (testListener, traceListener, assemblyPath, testPath);
			}
			finally {
				executeOutOfProc(traceListener, sn, new string [] { "-Vu", "*" }, true);
			}
		}

		private TestRunResult runOutOfProc(ITestListener testListener, ITraceListener traceListener, 
			string assemblyPath, string testPath) {

			// The child process calls the listeners back through these remoting URLs, so both
			// listeners must be MarshalByRefObject instances.
			string testListenerUrl = RemotingServicesUtilities.GetUrl((MarshalByRefObject) testListener);
			string traceListenerUrl = RemotingServicesUtilities.GetUrl((MarshalByRefObject) traceListener);

			// Order matches the parameters of run; the last one, the runner config path, is passed
			// as null.
			object [] parms = new object [] {testListenerUrl, traceListenerUrl, 
												assemblyPath, testPath, null};	
			
			bool is32Bit = ImageUtilities.Is32Bit(assemblyPath);

			// The delegate only serves to get the MethodInfo of the static run method that
			// ProcessInvoker is given.
			MethodInfo runMethod = new RunDelegate(run).Method;

			using (ProcessInvoker invoker = new ProcessInvoker(is32Bit, 
				null, runMethod, parms)) 
			{
				ProcessStartInfo psi = invoker.StartInfo;
				psi.UseShellExecute = false;
				psi.CreateNoWindow = true;

				// Pins the child to the CLR version that is running this process.
				psi.EnvironmentVariables ["ComPlus_Version"] = RuntimeEnvironment.GetSystemVersion();

				TypeMockService typeMockService = (TypeMockService) GetService(typeof(TypeMockService));
				// The service fetched here may change the child's environment for this assembly
				// before it starts.
				typeMockService.DynamicallyDisable(psi.EnvironmentVariables, assemblyPath);

				try {
					// WaitForExit blocks until the tests finish or Abort kills the process; a
					// failure to start is logged and yields null.
					testRunnerProcess = Process.Start(psi);
					testRunnerProcess.WaitForExit();
				}
				catch (Exception exception) {
					System.Diagnostics.Debug.WriteLine (exception);
					return null;
				}
				finally {
					if (testRunnerProcess != null) testRunnerProcess.Dispose();
					testRunnerProcess = null;
				}

				// The child's exit code is not read: test outcomes reach testListener over
				// remoting, and this result only records that the run took place.
				TestRunResult result = new TestRunResult();
				result.IsExecuted = true;
				result.IsSuccess = true;
						
				return result;
			}
		}

		/// <summary>
		/// Runs inside the child process, with the arguments built in runOutOfProc.
		/// </summary>
		private static void run(
			string testListenerUrl, string traceListenerUrl, 
			string assemblyPath, string testPath,
			string testRunnerConfigPath) {

			// Removes the pinned runtime version from this process's environment so programs
			// started by the tests don't inherit it.
			Environment.SetEnvironmentVariable("ComPlus_Version", null);

			// A channel must be registered before the proxies returned by Activator.GetObject can
			// call back into the parent.
			RemotingServicesUtilities.EnsureChannelRegistered();

			ITestListener testListener = (ITestListener) Activator.GetObject(
				typeof(ITestListener), testListenerUrl);

			ITraceListener traceListener = (ITraceListener) Activator.GetObject(
				typeof(ITraceListener), traceListenerUrl);

			ServerTestRunner serverRunner = new ServerTestRunner(testRunnerConfigPath);
			serverRunner.Run(testListener, traceListener, assemblyPath, testPath);
		}

		public void Abort() {
			try {
				// Kill throws if the process has already exited, so errors are only logged.
				if (testRunnerProcess != null) testRunnerProcess.Kill();
			}
			catch (Exception exception) {
				Debug.WriteLine (exception);
			}
		}	

		/// <summary>
		/// The signature must match run exactly, because the delegate is built from that method.
		/// </summary>
		private delegate void RunDelegate(
			string testListener, string traceListener, 
			string assemblyPath, string testPath,
			string testRunnerConfigPath);

		#endregion

		#region Helpers

		[DllImport("kernel32.dll", SetLastError=true)]
		static extern bool SetEnvironmentVariable(string lpName, string lpValue);

		private static void instrumentFiles(ITraceListener traceListener, 
			string [] assembliesToCover, string toolsDir) {

			foreach (string file in assembliesToCover)
				tryInstrumentFile (traceListener, file, toolsDir);
		}

		/// <summary>
		/// Each PDB is paired with a DLL of the same name, else an EXE; for Foo.pdb with both
		/// Foo.dll and Foo.exe present, only Foo.dll is listed.
		/// </summary>
		private static string [] findAssembliesToCover(string dir) {
			ArrayList list = new ArrayList();
			foreach (string pdbFile in Directory.GetFiles(dir, "*.pdb")) {
				string assemblyName = Path.GetFileNameWithoutExtension(pdbFile);
				string dll = Path.Combine(dir, assemblyName + ".dll");
				if (File.Exists(dll)) {
					list.Add (dll);
					continue;
				}
				string exe = Path.Combine(dir, assemblyName + ".exe");
				if (File.Exists(exe)) 
					list.Add (exe);
			}
			return (string []) list.ToArray(typeof(string));
		}

		private static void tryInstrumentFile(ITraceListener traceListener, string assemblyFile, string toolsDir) {
			if (File.Exists (assemblyFile))
				instrumentFile (traceListener, assemblyFile, toolsDir);
		}

		private static void instrumentFile(ITraceListener traceListener, string assemblyPath, string toolsDir) {
			string vsinstrExe = Path.Combine(toolsDir, "VSInstr.exe");
			// Runs VSInstr.exe from the performance tools with /COVERAGE and echoes its output to
			// the trace listener.
			executeOutOfProc(traceListener, vsinstrExe, new string [] { assemblyPath, "/COVERAGE" }, true);
		}

		/// <summary>
		/// Returns the exit code, which no caller checks. Output is read to the end before
		/// WaitForExit, so the child cannot stall on a full pipe.
		/// </summary>
		private static int executeOutOfProc(ITraceListener traceListener, string exeFile, string [] args, bool showOutput) {
			string flattenedArgs = flattenArgs(args);

			ProcessStartInfo psi = new ProcessStartInfo(
				exeFile, flattenedArgs);

			if (showOutput) psi.RedirectStandardOutput = true;
			psi.UseShellExecute = false;
			psi.CreateNoWindow = true;    
			using (Process process = Process.Start(psi)) {
				if (showOutput) {
					string stdOut = process.StandardOutput.ReadToEnd();
					if (traceListener != null) traceListener.WriteLine(stdOut);
				}

				process.WaitForExit();
				return process.ExitCode;
			}
		}

		/// <summary>
		/// Quotes each argument, escapes inner quotes and joins them with spaces; {"-Vr", "*"}
		/// becomes "-Vr" "*" with the quotes included.
		/// </summary>
		private static string flattenArgs(string [] args) {
			string str = "";
			foreach (string argument in args) {
				if (str.Length > 0) str += " ";
				string flattenedArg = argument.Replace("\"", "\\\"");
				str += '"' + flattenedArg + '"';
			}
			return str;
		}

		// http://msdn2.microsoft.com/en-us/library/ms535488.aspx
		// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/vsent7/html/vxorimprofile.asp
		private string findPerformanceToolsDir() {
			// InstallDir points inside the IDE folder; two levels up, then Team Tools\Performance
			// Tools, and GetFullPath resolves the ".." segments.
			string installDir = findInstallDir();
			if (installDir == null) return null;
			string toolsDir = Path.Combine(
				installDir, @"..\..\Team Tools\Performance Tools".Replace('\\', Path.DirectorySeparatorChar));
			if (!Directory.Exists(toolsDir)) return null;
			return Path.GetFullPath(toolsDir);
		}

        private string findSdkBinDir() {
            // Tries the .NET Framework SDK registry values first and falls back to the Windows SDK
            // tools key; null if neither has a bin folder.
            string toolsDir = findSdkInstallRootv2();
            if (toolsDir != null) return toolsDir;
            toolsDir = findWinSDKNetFxToolsDir();
            return toolsDir;
        }

        private string findSdkInstallRootv2() {
            string baseDir;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\.NETFramework")) {
                if (key == null) return null;
                // The v2.0 value is preferred, and the v4.0 value is read only when the first is
                // absent.
                baseDir = (string) key.GetValue("sdkInstallRootv2.0");
                if (baseDir == null)
                    baseDir = (string)key.GetValue("SDKInstallRootv4.0");
                if (baseDir == null) return null;
            }
            string binDir = Path.Combine(baseDir, "bin");
            if (!Directory.Exists(binDir)) return null;
            return Path.GetFullPath(binDir);
        }

        private string findWinSDKNetFxToolsDir() {
            string baseDir;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Microsoft SDKs\Windows\v6.0A\WinSDKNetFxTools")) {
                if (key == null) return null;
                baseDir = (string) key.GetValue("InstallationFolder");
                if (baseDir == null) return null;
            }       
            string binDir = Path.Combine(baseDir, "bin");
            if (!Directory.Exists(binDir)) return null;
            return Path.GetFullPath(binDir);
        }

		private string findInstallDir() {
			// RegistryRoot is the instance's key under HKLM; a missing key or value yields null,
			// which fails Available.
			string registryRoot = dte.RegistryRoot;
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryRoot)) {
				if (key == null) return null;
				return (string) key.GetValue("InstallDir");
			}
		}

		public void RunStarted(object sender, EventArgs e) {
			// Without coverage support the test run goes ahead without the monitor.
			if (!Available) return;

			coverageFile = newCoverageFile();

			string coverageBaseFile = Path.GetFileNameWithoutExtension(coverageFile);
			// VSPerfCmd gets the path without its .coverage extension, while RunFinnished looks
			// for the full coverageFile name.
			string coverageBasePath = Path.Combine(coverageDir, coverageBaseFile);
			string vsPerfCmd = getVSPerfCmd();
			executeOutOfProc (null, vsPerfCmd, new string [] { "/START:COVERAGE", "/OUTPUT:" + coverageBasePath }, false);
		}

		public void RunFinnished(object sender, EventArgs e) {
			if (!Available) return;
			string vsPerfCmd = getVSPerfCmd();
			// /SHUTDOWN stops the monitor so the coverage file is written before it is opened.
			executeOutOfProc (null, vsPerfCmd, new string [] { "/SHUTDOWN" }, false);
			if (File.Exists(coverageFile))
				dte.ItemOperations.OpenFile(coverageFile, "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}");
			else Trace.WriteLine("Couldn't find coverage file at '" + coverageFile + "'");
		}

		private string getVSPerfCmd() {
			string perfToolsDir = findPerformanceToolsDir();
			// Depends on Available having passed, because with no tools folder Path.Combine would
			// be given null.
			return Path.Combine(perfToolsDir, "VSPerfCmd.exe");
		}

		private void createCoverageDir() {
			Directory.CreateDirectory(CoverageDir);
		}

		private void clearCoverageDir() {
			// Only delete files if VS.NET is closing.
			if (!isSafeToDelete()) return;
			
			string [] coverageFiles = Directory.GetFiles(CoverageDir, "*.coverage");
			if (coverageFiles.Length == 0) return;

			Trace.WriteLine(String.Format("Deleting {0} coverage file(s).", coverageFiles.Length));
			foreach (string file in coverageFiles) {
				try {
					// A file that can't be deleted is traced and skipped, and the rest are still
					// tried.
					File.Delete(file);
				}
				catch (Exception exception) {
					Trace.WriteLine(exception);
				}
			}
		}

		private static bool isSafeToDelete() {
			try {
				Process [] processes = Process.GetProcessesByName("devenv");
				// Counts this instance too, so one process means it is the only one left; if
				// enumeration fails, deletion goes ahead.
				return processes.Length <= 1;
			}
			catch (Exception exception) {
				Trace.WriteLine (exception);
				return true;
			}
		}

		private string newCoverageFile() {
			string baseName = "Unknown";
			if (dte != null)
				baseName = (string) dte.Solution.Properties.Item("Name").Value;
			// The "u" format contains colons, which are invalid in file names, so they become
			// underscores.
			string buildTime = DateTime.Now.ToString("u").Replace(':', '_');
			string coverageName = baseName + "@" + buildTime + ".coverage";
			return Path.Combine(CoverageDir, coverageName);
		}

		private string CoverageDir {
			get { 
				if (coverageDir == null) {
					string tempPath = Path.GetTempPath();
					// The folder sits under the user's temp path and is computed once per
					// instance.
					coverageDir = Path.Combine(tempPath,
						@"TortaTec\AlneRio.NET 2.0\Coverage");
				}
				return coverageDir;
			}
		}

		#endregion
	}
}
