/*
 * Runs tests under the IDE debugger instead of starting a process directly. Run builds the same
 * host-process command as the other runners through ProcessInvoker, then passes its executable and
 * arguments to the debugger for the current project. Results come back through the listener URLs
 * to OutOfProc.Run in the debugged process. ComPlus_Version is set only for the duration of Run,
 * and Abort aborts the thread inside Run.
 */
using System;
using System.Configuration;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Reflection;
using System.Xml;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using AlneRio.Services.TestRunner;
using AlneRio.TestRunner.Framework;

namespace AlneRio.TestRunner
{
	public class DebugProjectTestRunner : Component, IProjectTestRunner, ITestRunnerInfo, IConfigurationSectionHandler {
		[DllImport("kernel32.dll", SetLastError=true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool SetEnvironmentVariable(string lpName, string lpValue);

		private EnvDTE.Project currentProject;

		/// <summary>
		/// Configuration section handler: only the optional testRunnerConfigPath attribute is read,
		/// and the runner itself is returned.
		/// </summary>
		public object Create(object parent, object configContext, XmlNode section) {
			XmlAttribute attribute = section.Attributes["testRunnerConfigPath"];
			if (attribute != null) _testRunnerConfigPath = attribute.Value;
			return this;
		}

		public object CurrentProject {
			set { currentProject = (EnvDTE.Project) value;}
		}

		public TestRunResult Run(ITestListener testListener, ITraceListener traceListener,
			string assemblyPath, string testPath) {
			// Saved so the finally block can restore it, even after a failure.
			string previousComPlus_Version = Environment.GetEnvironmentVariable("ComPlus_Version");
			try {
				_thread = Thread.CurrentThread;
				Environment.SetEnvironmentVariable("ComPlus_Version", RuntimeEnvironment.GetSystemVersion());

				string testListenerUrl = RemotingServicesUtilities.GetUrl((MarshalByRefObject) testListener);	
				string traceListenerUrl = RemotingServicesUtilities.GetUrl((MarshalByRefObject) traceListener);	

				object[] methodArgs = new object[] {testListenerUrl, traceListenerUrl, assemblyPath, testPath, _testRunnerConfigPath};
				EnvDTE.DTE dte = (EnvDTE.DTE) GetService(typeof(EnvDTE.DTE));
				EnvDTE.Project project = currentProject;
				bool is32Bit = TortaTec.EnvDte.ProjectUtils.Is32Bit(project);

				MethodInfo method = new RunDelegate(OutOfProc.Run).Method;
				// The invoker only supplies FileName and Arguments here; the debugger, not the
				// invoker, starts the process.
				using (ProcessInvoker processInvoker = new ProcessInvoker(is32Bit, null, method, methodArgs)) {
					ProcessStartInfo startInfo = processInvoker.StartInfo;
					debugProgram(project, traceListener, startInfo.FileName, startInfo.Arguments);
					// Reports success once the debug launch was requested; test outcomes arrive
					// through the listeners.
					TestRunResult testRunResult = new TestRunResult();
					testRunResult.IsExecuted = true;
					testRunResult.IsSuccess = true;
					return testRunResult;
				}
			}
			finally {
				Environment.SetEnvironmentVariable("ComPlus_Version", previousComPlus_Version);
				_thread = null;
			}
		}

		/// <summary>
		/// Aborts the thread currently inside Run, if any; _thread is null outside Run.
		/// </summary>
		public void Abort() {
			if (_thread != null) 
				_thread.Abort();
		}

		private static void debugProgram(EnvDTE.Project selectedProject, ITraceListener traceListener, string application, string args) {
			if (selectedProject != null) {
				tryWarning(traceListener, selectedProject);
				string workingDir = Path.GetDirectoryName(application);
				TortaTec.EnvDte.DebugUtils.DebugProgram(selectedProject, application, workingDir, args);
			}
		}

		private enum DebuggerType {
			NativeOnly, ManagedOnly, Mixed, Auto
		}

		/// <summary>
		/// Advises on the project's debugger type unless it is managed or mixed. Any failure, such
		/// as a missing property, is ignored.
		/// </summary>
		private static void tryWarning(ITraceListener traceListener, EnvDTE.Project project) {
			try {
				EnvDTE.Property debuggerTypeProperty = project.ConfigurationManager.ActiveConfiguration.Properties.Item("DebuggerType");
				switch ((DebuggerType) debuggerTypeProperty.Value) {
					case DebuggerType.ManagedOnly:
					case DebuggerType.Mixed:
						break;
					default:
						traceListener.WriteLine("Try using a 'Debugger Type' of 'Managed Only' or 'Mixed Only'", "INFO");
						traceListener.WriteLine("", "INFO");
						break;
				}
			} 
			catch {}
		}

		private delegate void RunDelegate(string testListener, string traceListener, string assemblyPath, string testPath, string testRunnerConfigPath);

		private class OutOfProc {
			internal static void Run(string testListenerUrl, string traceListenerUrl, string assemblyPath, string testPath, string testRunnerConfigPath) {
				// Clears the runtime pin set by Run so processes started from the tests do not
				// inherit it.
				Environment.SetEnvironmentVariable("ComPlus_Version", null);
				RemotingServicesUtilities.EnsureChannelRegistered();
				ITestListener testListener = (ITestListener) Activator.GetObject(typeof(ITestListener), testListenerUrl);
				ITraceListener traceListener = (ITraceListener) Activator.GetObject(typeof(ITraceListener), traceListenerUrl);
				AlneRio.TestRunner.Server.ServerTestRunner testRunner = new AlneRio.TestRunner.Server.ServerTestRunner(testRunnerConfigPath);
				testRunner.Run(testListener, traceListener, assemblyPath, testPath);
			}
		}

		/// <summary>
		/// This runner needs no build, no save-all and no extra build properties.
		/// </summary>
		public bool BuildRequired { 
			get { return false; }
		}

		public bool SaveAllRequired { 
			get { return false; }
		}

		public IDictionary BuildGlobalProperties { 
			get { return null; }
		}

		private string _testRunnerConfigPath;
		private Thread _thread;
	}
}
