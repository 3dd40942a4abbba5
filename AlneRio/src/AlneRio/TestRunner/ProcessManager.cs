/*
 * Keeps one test-runner process per combination of bitness, framework version, runner
 * configuration file and environment variables, and attaches the debugger to a process by its ID.
 * ProcessManagerService hands out a cached ProcessManager whose settings match, or creates one
 * with a new manager URI. That manager's GetTestRunner returns the runner already registered at
 * the URI, or starts the host process running Listen and waits for it to register. DebugTestRunner
 * picks a configuration section handler by runtime version and hands the section to it.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Reflection;

using EnvDTE;

using AlneRio.TestRunner.Framework;
using AlneRio.TestRunner.Client;
using AlneRio.Services;

namespace AlneRio.TestRunner {
	public class DebugTestRunner : IConfigurationSectionHandler {
		public object Create(object parent, object configContext, XmlNode section) {
			IConfigurationSectionHandler testRunner;
			// A version string beginning with "v1." selects DebugProjectTestRunner; every other
			// selects ClientTestRunner.
			if (RuntimeEnvironment.GetSystemVersion().StartsWith("v1.")) {
				testRunner = new DebugProjectTestRunner();
			}
			else {
				testRunner = new ClientTestRunner( true );
			}

			return testRunner.Create( parent, configContext, section );
		}
	}

	public class ManagedDebugger : IDisposable {

		DTE dte;
		string debugEngine;
		Process process;

		public ManagedDebugger(DTE dte, string debugEngine) {
			this.dte = dte;
			this.debugEngine = debugEngine;
		}

		/// <summary>
		/// Finds the process among the debugger's local processes and attaches it with the engine
		/// whose ID equals debugEngine. The process is recorded only after both steps succeed, so a
		/// failed lookup or attach leaves Stop with nothing to detach.
		/// </summary>
		public void Attach(int processId) {
			Process process = getProcess( this.dte.Debugger.LocalProcesses, processId );
			attachManaged( process, this.debugEngine );
			this.process = process;
		}

		static void attachManaged(Process process, string debugEngine) {
			object transport = getTransport(process);
			object engines = getEngines(transport);
			object engine = getEngine(engines, debugEngine);
			attach2(process, engine);
		}

		static object getTransport(Process process) {
			// Type.GetType returns null when EnvDTE80 can't be loaded, and InvokeMember then
			// throws; the EnvDTE80 members are reached only through reflection.
			Type processType = Type.GetType( "EnvDTE80.Process2, EnvDTE80, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a" );
			return processType.InvokeMember( "Transport", BindingFlags.GetProperty|BindingFlags.InvokeMethod, null, process, null );
		}

		static object getEngines(object transport) {
			Type transportType = Type.GetType( "EnvDTE80.Transport, EnvDTE80, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a" );
			PropertyInfo propertyInfo = transportType.GetProperty( "Engines" );
			return propertyInfo.GetValue( transport, null );
		}

		static object getEngine(object engines, string engineId) {
			Type engineType = Type.GetType("EnvDTE80.Engine, EnvDTE80, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
			PropertyInfo idProperty = engineType.GetProperty("ID");
			
			Type enginesType = Type.GetType( "EnvDTE80.Engines, EnvDTE80, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a" );
			PropertyInfo countProperty = enginesType.GetProperty( "Count" );
			MethodInfo itemMethod = enginesType.GetMethod("Item");

			int engineCount = (int) countProperty.GetValue(engines, null);

			// The Engines collection is indexed from 1, hence i+1. The ID comparison is exact,
			// case included, and no match throws.
			for (int i=0; i<engineCount; i++) {
				int oneBasedIndex = i+1;
				object engine = itemMethod.Invoke(engines, new object[] { oneBasedIndex });
				string id = (string) idProperty.GetValue(engine, null);
				if (id == engineId) { return engine; }
			}

			throw new ApplicationException("Couldn't find Debug Engine with ID '" + engineId + "'");
		}

		static void attach2(Process process, object engine) {
			Type processType = Type.GetType("EnvDTE80.Process2, EnvDTE80, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
			MethodInfo attachMethod = processType.GetMethod("Attach2");
			attachMethod.Invoke(process, new object[] { engine });
		}

		public void Dispose() {
			this.Stop();
		}

		/// <summary>
		/// Does nothing unless Attach has succeeded, so disposing a debugger that never attached
		/// touches no debugging session.
		/// </summary>
		public void Stop() {
			if (this.process!=null) {
				this.dte.Debugger.DetachAll();
			}
		}

		/// <summary>
		/// Processes is also indexed from 1; an ID missing from the list throws rather than
		/// returning null.
		/// </summary>
		static Process getProcess(Processes processes, int processId) {
			int count = processes.Count;
			for (int i=0; i<count; i++) {
				int oneBasedIndex = i+1;
				Process process = processes.Item(oneBasedIndex);
				if (process.ProcessID==processId) {
					return process;
				}
			}

			throw new ApplicationException("Couldn't find Process with ID '" + processId + "'");
		}
	}

	public class ProcessManager : IDisposable {

		ITestRunnerManager testRunnerManager;
		System.Diagnostics.Process process;
		bool is32bit;
		string frameworkVersion;
		string testRunnerConfigPath;
		StringDictionary environmentVariables;

		/// <summary>
		/// A null frameworkVersion is replaced by the running runtime's version, as AreEqual does
		/// too, so a null request and one naming the current version share a manager.
		/// </summary>
		public ProcessManager(string uri, bool is32bit, string frameworkVersion, string testRunnerConfigPath, StringDictionary environmentVariables) {
			this.testRunnerManager = new TestRunnerManager( uri );
			this.is32bit = is32bit;
			if( frameworkVersion == null )
				frameworkVersion = RuntimeEnvironment.GetSystemVersion();
			this.frameworkVersion = frameworkVersion;
			this.testRunnerConfigPath = testRunnerConfigPath;
			this.environmentVariables = environmentVariables;
		}

		public System.Diagnostics.Process Process {
			get { return process; }
		}

		/// <summary>
		/// Matches only when all four settings agree; the string comparisons are exact, so config
		/// paths that differ only in case count as different.
		/// </summary>
		public bool AreEqual( bool compareIs32bit, string compareFrameworkVersion, string compareTestRunnerConfigPath, StringDictionary compareEnvironmentVariables ) {
			if( compareFrameworkVersion == null )
				compareFrameworkVersion = RuntimeEnvironment.GetSystemVersion();

			if( compareIs32bit != is32bit )
				return false;

			if( compareFrameworkVersion != frameworkVersion )
				return false;

			if( compareTestRunnerConfigPath != testRunnerConfigPath )
				return false;

			if( !areEqual( compareEnvironmentVariables, environmentVariables ) )
				return false;

			return true;
		}

		/// <summary>
		/// Null counts as empty, and each dictionary is checked against the other, because one pass
		/// would miss keys present only in the second. For {a=1} against {}: env1's loop compares
		/// "1" with env2["a"], which is null for a missing key, and returns false.
		/// </summary>
		static bool areEqual( StringDictionary env1, StringDictionary env2 ) {
			if( env1 == null )
				env1 = new StringDictionary();

			if( env2 == null )
				env2 = new StringDictionary();

			foreach( DictionaryEntry entry in env1 )
				if( (string) entry.Value != env2[ (string) entry.Key ] )
					return false;

			foreach( DictionaryEntry entry in env2 )
				if( (string) entry.Value != env1[ (string) entry.Key ] )
					return false;

			return true;
		}

		public void Dispose() {
			((IDisposable) this.testRunnerManager).Dispose();
		}

		#region Process
		/// <summary>
		/// Reuses the runner already registered with the manager. Otherwise it starts the host with
		/// Listen, the manager URL and the config path as arguments, then blocks up to 30 seconds
		/// for the new process to register. A runner that doesn't arrive throws
		/// NoTestRunnerException.
		/// </summary>
		public ITestRunner GetTestRunner() {
			ITestRunner testRunner = this.testRunnerManager.GetTestRunner();
			if( testRunner == null ) {
				string url = testRunnerManager.GetUrl();
				MethodInfo method = new ListenDelegate( Listen ).Method;
				
				ProcessInvoker processInvoker = new ProcessInvoker(this.is32bit, null, method, new object[] { url, this.testRunnerConfigPath } );
				System.Diagnostics.ProcessStartInfo processStartInfo = processInvoker.StartInfo;
				processStartInfo.UseShellExecute = false;
				if (this.environmentVariables != null) {
					foreach (DictionaryEntry entry in this.environmentVariables) {
						string name = (string)entry.Key; // a StringDictionary lower-cases its keys: Windows' names ignore case, Mono's don't
						// For the stored key "path", a Windows child whose block holds "Path"
						// matches it ignoring case and overwrites it. Where names are
						// case-sensitive, "PATH" is written instead.
						processStartInfo.EnvironmentVariables[processStartInfo.EnvironmentVariables.ContainsKey(name) ? name : name.ToUpperInvariant()] = (string)entry.Value;
					}
				}
				// Set after the caller's variables, so it overrides any ComPlus_Version among them
				// and makes the started runtime load the requested framework version.
				processStartInfo.EnvironmentVariables["ComPlus_Version"] = this.frameworkVersion;
				process = System.Diagnostics.Process.Start(processStartInfo);
				testRunner = this.testRunnerManager.WaitForTestRunner( TimeSpan.FromSeconds( 30 ) );
				if( testRunner == null )
					throw new NoTestRunnerException( "Couldn't connect to test runner process");
			}

			return testRunner;
		}

		[DllImport( "kernel32.dll", SetLastError = true )]
		static extern bool SetEnvironmentVariable( string lpName, string lpValue );

		delegate void ListenDelegate( string managerUrl, string testRunnerConfigPath );

		/// <summary>
		/// Runs in the started process. Clearing the variable keeps processes started from here
		/// from inheriting the forced runtime version; then the server is created with the URL and
		/// config path.
		/// </summary>
		static void Listen( string managerUrl, string testRunnerConfigPath ) {
			Environment.SetEnvironmentVariable( "ComPlus_Version", null );
			new Server.TestRunnerServer( managerUrl, testRunnerConfigPath );
		}
		#endregion
	}

	public class ProcessManagerService : Component {
		ArrayList processManagers = new ArrayList();

		/// <summary>
		/// Returns the first manager whose settings match, else adds one, so equal settings share
		/// one test-runner process.
		/// </summary>
		public ProcessManager GetProcessManager( bool is32bit, string frameworkVersion, string testRunnerConfigPath, StringDictionary environmentVariables ) {
			ProcessManager processManager = findProcessManager( is32bit, frameworkVersion, testRunnerConfigPath, environmentVariables );
			if( processManager != null )
				return processManager;

			return addProcessManager( is32bit, frameworkVersion, testRunnerConfigPath, environmentVariables );
		}

		ProcessManager findProcessManager( bool is32bit, string frameworkVersion, string testRunnerConfigPath, StringDictionary environmentVariables ) {
			foreach( ProcessManager processManager in this.processManagers) {
				if( processManager.AreEqual( is32bit, frameworkVersion, testRunnerConfigPath, environmentVariables ) )
					return processManager;
			}

			return null;
		}

		ProcessManager addProcessManager( bool is32bit, string frameworkVersion, string testRunnerConfigPath, StringDictionary environmentVariables ) {
			// The static counter numbers the URIs across all service instances in the AppDomain:
			// the first manager gets "TestRunner_1", the next "TestRunner_2".
			__count++;

			ProcessManager processManager = new ProcessManager( "TestRunner_" + __count, is32bit, frameworkVersion, testRunnerConfigPath, environmentVariables );
			processManagers.Add( processManager );

			return processManager;
		}

		protected override void Dispose( bool disposing ) {
			foreach( ProcessManager processManager in this.processManagers)
				processManager.Dispose();

			base.Dispose (disposing);
		}

		static int __count;
	}

}
