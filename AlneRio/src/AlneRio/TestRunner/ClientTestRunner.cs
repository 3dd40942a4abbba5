/*
 * Runs a project's tests in a separate process obtained from a process manager, optionally
 * attaching a Visual Studio debugger to that process first. Settings arrive as XML attributes
 * through Create and are stored in fields. Setting Site fetches the DTE and the service objects
 * that Run depends on, so it must happen before Run. Run merges environment variables, picks the
 * bitness and framework version, gets a runner, attaches the debugger when debugging and delegates
 * the run. Abort works through the _testRunner and _debugger fields, which Run fills while it is
 * in progress and clears when it finishes.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

using EnvDTE;

using AlneRio.Services;
using AlneRio.Services.TestRunner;
using AlneRio.TestRunner.Framework;


namespace AlneRio.TestRunner {
	
	public class ClientTestRunner : Component, ITestRunnerInfo, System.Configuration.IConfigurationSectionHandler
		, AlneRio.Services.TestRunner.IProjectTestRunner, AlneRio.TestRunner.Framework.ITestRunner, AlneRio.TestRunner.Framework.IDynamicTestRunner
	{
		/// <summary>
		/// Only Create sets this, and only when a targetsFile attribute is present. A non-null
		/// value makes SaveAllRequired true and, unless the DTE version is "8.0", makes Available
		/// false.
		/// </summary>
		IDictionary buildGlobalProperties;

		#region Test Runner Configuration

		string _frameworkVersion;
		bool _require32bit;
		bool _debug;
		string _debugEngine;
		string _testRunnerConfigPath;
		StringDictionary _environmentVariables;

		ManagedDebugger _debugger;
		DTE _dte;

		/// <summary>
		/// Read by Run and getDebugEngine for the framework version, TypeMock handling and debug
		/// engine lookup. The setter casts, so a value that is not an EnvDTE Project throws
		/// InvalidCastException.
		/// </summary>
		Project _currentProject;
		public object CurrentProject
		{
			set { _currentProject = (Project) value; }
		}
		
		public virtual bool Available {
			get {
				if( (buildGlobalProperties != null)
					&& (buildGlobalProperties.Count > 0)
					&& (_dte.Version != "8.0") ) {
					return false;
				}

				// On the v1.0 and v1.1 runtimes the runner is unavailable only when debugging is
				// enabled.
				if( _debug ) {
					string systemVersion = RuntimeEnvironment.GetSystemVersion();
					if (systemVersion=="v1.0.3705" || systemVersion=="v1.1.4322") {
						// Managed debugging for v1 and v1.1 is too flaky.
						return false;
					}
				}

				return true;
			}
		}

		public ClientTestRunner() : this(false) {}
		public ClientTestRunner(bool debug) {
			_debug = debug;
		}

		public override ISite Site {
			get {
				return base.Site;
			} set {
				// Services can only be fetched once a site exists, so they are fetched here. A
				// null site leaves the previously fetched services in place.
				base.Site = value;
				if( value != null ) {
					_dte = (DTE) base.GetService(typeof(DTE));
					this._processManagerService = (ProcessManagerService) GetService( typeof( ProcessManagerService ) );
					this._anyCpuService = (AnyCpuService) GetService( typeof( AnyCpuService ) );
				}
			}
		}

		/// <summary>
		/// Every attribute is optional, and an absent one leaves its field unchanged. bool.Parse
		/// throws FormatException for anything other than true or false, ignoring case.
		/// </summary>
		public object Create(object parent, object configContext, XmlNode section) {
			// Read configurable parameters.
			XmlAttribute frameworkVersionAttribute = section.Attributes[ "frameworkVersion" ];
			if( frameworkVersionAttribute != null )
				this._frameworkVersion = frameworkVersionAttribute.Value;
			XmlAttribute require32bitAttribute = section.Attributes[ "require32bit" ];
			if( require32bitAttribute != null ) 
				this._require32bit = bool.Parse( require32bitAttribute.Value );

			XmlAttribute testRunnerConfigPathAttribute = section.Attributes[ "testRunnerConfigPath" ];
			if( testRunnerConfigPathAttribute != null )
				this._testRunnerConfigPath = testRunnerConfigPathAttribute.Value;

			XmlAttribute debugAttribute = section.Attributes[ "debug" ];
			if( debugAttribute != null ) 
				this._debug = bool.Parse( debugAttribute.Value );
			XmlAttribute debugEngineAttribute = section.Attributes[ "debugEngine" ];
			if( debugEngineAttribute != null ) 
				this._debugEngine = debugEngineAttribute.Value;

			XmlAttribute targetsFileAttribute = section.Attributes[ "targetsFile" ];
			if( targetsFileAttribute != null ) {
				// The targets path is resolved against the configuration file's directory. For
				// example, C:\cfg plus "extra.targets" gives C:\cfg\extra.targets. An expanded
				// path that is already rooted is kept as is by Path.Combine.
				string baseUri = section.BaseURI;
				string directoryPath = Path.GetDirectoryName( new Uri( baseUri ).LocalPath );
				string targetsPath = Environment.ExpandEnvironmentVariables( targetsFileAttribute.Value );
				targetsPath = Path.Combine( directoryPath, targetsPath );
				this.buildGlobalProperties = new Hashtable();
				this.buildGlobalProperties[ "CustomAfterMicrosoftCommonTargets" ] = targetsPath;
			}

			XmlAttribute environmentVariablesAttribute = section.Attributes[ "environmentVariables" ];
			if( environmentVariablesAttribute != null ) {
				this._environmentVariables = new StringDictionary();
				string values = environmentVariablesAttribute.Value;
				// Splitting on the first '=' keeps later ones in the value, so "B=x=y" yields B =
				// "x=y". Entries without '=', such as an empty trailing one, are skipped, and a
				// repeated name overwrites the earlier one.
				foreach( string entry in values.Split( ';' ) ) {
					string[] pair = entry.Split( new char[] { '=' }, 2 );
					if( pair.Length < 2 ) continue;
					string name = pair[0];
					string value = pair[1];
					_environmentVariables[ name ] = value;
				}
			}

			return this;
		}
		#endregion

		public bool BuildRequired {
			get {
				return true;
			}
		}
		
		public bool SaveAllRequired {
			get {
				return (this.buildGlobalProperties != null);
			}
		}

		public IDictionary BuildGlobalProperties {
			get {
				return this.buildGlobalProperties;
			}
		}

		ProcessManagerService _processManagerService;
		AnyCpuService _anyCpuService;
		ITestRunner _testRunner;
		bool _aborted;

		public Framework.TestRunResult Run(Framework.ITestListener testListener, Framework.ITraceListener traceListener, string assemblyPath, string testPath) {
			_aborted = false;
			try {
				// A configured require32bit forces a 32-bit process. Otherwise AnyCpuService
				// decides from the assembly.
				bool is32bit = this._require32bit || _anyCpuService.Is32Bit( assemblyPath );
				StringDictionary environmentVariables = combineEnvironmentVariables( _environmentVariables );

				IWarningListener warningListener = new TraceWarningListener( traceListener );
				Services.TypeMockService typeMockService = (Services.TypeMockService) GetService( typeof( Services.TypeMockService ) );
				// Receives the merged variables before they are passed to the process manager.
				typeMockService.DynamicallyDisable( environmentVariables, this._currentProject, warningListener );

				string frameworkVersion = this._frameworkVersion;
				if( frameworkVersion == null )
					frameworkVersion = FrameworkVersionUtilities.GetFrameworkVersion( this._currentProject, RuntimeEnvironment.GetSystemVersion(), new TraceWarningListener( traceListener ) );

				ProcessManager processManager = _processManagerService.GetProcessManager( is32bit, frameworkVersion, _testRunnerConfigPath, environmentVariables );
				_testRunner = processManager.GetTestRunner();

				if( _debug ) {
					string debugEngine = this.getDebugEngine();
					_debugger = new ManagedDebugger( _dte, debugEngine );
				}

				// A using block over null is allowed. When a debugger exists, it is disposed after
				// the run returns or throws.
				using( _debugger ) {
					if( _debugger != null ) {
						int processId = processManager.Process.Id;
						this._debugger.Attach( processId );
					}

					return _testRunner.Run( testListener, traceListener, assemblyPath, testPath );
				}
			}
			catch( Exception exception ) {
				// Any failure is reported to the trace listener and yields a null result rather
				// than propagating.
				if( _aborted ) System.Threading.Thread.CurrentThread.Abort(); // Mono's TCP channel turns the abort into its own error
				traceListener.WriteLine( exception.Message );
				return null;
			}
			finally {
				// Cleared so that an Abort after the run has finished touches nothing.
				_testRunner = null;
				_debugger = null;
			}
		}

		static StringDictionary combineEnvironmentVariables( StringDictionary newEnvironmentVariables ) {
			StringDictionary environmentVariables = new StringDictionary();
			// The current process environment is copied first, so configured variables with the
			// same name replace inherited ones. StringDictionary keys are case-insensitive.
			foreach( DictionaryEntry variable in Environment.GetEnvironmentVariables() )
				environmentVariables[ (string) variable.Key ] = (string) variable.Value;

			if( newEnvironmentVariables != null ) {
				foreach( DictionaryEntry entry in newEnvironmentVariables )
					environmentVariables[ (string) entry.Key ] = (string) entry.Value;
			}

			return environmentVariables;
		}

		public void Abort() {
			// Set before stopping anything so that the catch in Run can tell an abort from an
			// ordinary failure.
			_aborted = true;
			if( _debugger != null )
				_debugger.Stop();

			if( _testRunner != null )
				_testRunner.Abort();
		}

		string getDebugEngine() {
			// A configured debugEngine wins. Otherwise the engine is looked up from the project.
			// With no project, or if the lookup throws, the exception is traced and Managed is
			// used.
			if( this._debugEngine != null )
				return this._debugEngine;

			try {
				Project project = this._currentProject;
				if( project != null )
					return TortaTec.EnvDte.DebugEngineUtils.FindDebugEngineID( project );
			}
			catch( Exception ex ) {
				Trace.WriteLine( ex );
			}

			return TortaTec.EnvDte.DebugEngineUtils.EngineID.Managed;
		}
	}
}
