/*
 * Launches an external assembly browser for the IDE, or reuses the instance already running, then
 * drives it through a remote controller bound to its main window to load assemblies and select a
 * declaration. The component gets the IDE automation object when it is sited. Start then follows a
 * fixed path: find the executable in the stored options, require an exact assembly version,
 * rewrite its configuration file, check its runtime configuration, start it, wait for its window,
 * and finally load and select. Every failure is reported through the warning listener rather than
 * thrown. The nested Messages and Utilities classes supply the text and the file, process and
 * window helpers.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EnvDTE;
using Process = System.Diagnostics.Process;
using AlneRio.Options;

namespace AlneRio.Services.Reflector
{
	public class ReflectorService : System.ComponentModel.Component
	{
		#region Constructor and Dispose

		public ReflectorService()
		{
			
		}

		#endregion

		#region P/Invoke methods
		[DllImport("kernel32.dll", SetLastError=true)]
		private static extern bool SetEnvironmentVariable(string lpName, string lpValue);
		#endregion

		#region Public Properties
		public override System.ComponentModel.ISite Site
		{
			get
			{
				return base.Site;
			}
			set
			{
				base.Site = value;
				// Siting is the point where the host's services become reachable, so the
				// automation object is fetched here. startReflectorProcess later reads dte, so the
				// component must be sited before the first Start that launches a process.
				if (value != null)
				{
					dte = (EnvDTE.DTE) GetService(typeof(DTE));
					setWindowHandle(dte);
				}
			}
		}
		#endregion

		/// <summary>
		/// Writes the host main window handle, as a decimal string, into the environment of the
		/// current process through the native call. startReflectorProcess also sets this variable
		/// name for the child.
		/// </summary>
		static private void setWindowHandle(EnvDTE.DTE dte)
		{
			Environment.SetEnvironmentVariable("DTE_MainWindow", dte.MainWindow.HWnd.ToString());
		}

		// public Methods

		/// <summary>
		/// Starts up .NET Reflector
		/// </summary>
		public void Start(IWarningStatusListener warningListener)
		{
			Start(warningListener, (string[])null, null);
		}

		/// <summary>
		/// Starts up .NET Reflector and opens the assemblies noted in the <see cref="string"/> array.
		/// </summary>
		public void Start(IWarningStatusListener warningListener, string[] assemblyFiles)
		{
			Start(warningListener, assemblyFiles, null);
		}
		
		/// <summary>
		/// Starts up .NET Reflector, opens the assembly file, 
		/// and selects the <i>cref</i> member.
		/// </summary>
		public void Start(IWarningStatusListener warningListener, string assemblyFile, string cref)
		{
			Start(warningListener, new string[] { assemblyFile }, cref);
		}
		/// <summary>
		/// Starts up .NET Reflector, opens the assemblies noted in the <see cref="string"/> array, 
		/// and selects the <i>cref</i> member.
		/// </summary>
		public void Start(IWarningStatusListener warningListener, string[] assemblyFiles, string cref)
		{
			try
			{
				// One browser process is kept per component. A new one is started only when none
				// exists or the last one has exited; otherwise the running instance is reused and
				// the assemblies are sent to it remotely.
				if (process == null || process.HasExited)
				{
					process = startReflectorProcess(warningListener, assemblyFiles);
					if (process == null)
						return;
					// A fresh instance already got these files in the [AssemblyManager] section of
					// the configuration named on its command line. Clearing them keeps
					// openInExistingWindow from loading them a second time, and only the cref
					// selection still runs. Their write times are recorded so that a rebuilt file
					// sent later is unloaded first.
					if (assemblyFiles != null)
						foreach (string f in assemblyFiles)
							reflectedFiles[f] = File.GetLastWriteTime(f);
					assemblyFiles = null;
				}
			
				string title = null;
				// Waits up to 5000 ms, polled in 100 ms steps, for a main window. The title it
				// captures decides below whether the tool opened normally.
				IntPtr windowHandle = Utilities.WaitForMainWindowHandle(
					ref title,
					process,
					5000);
				if (windowHandle == IntPtr.Zero)
				{
					warningListener.Warn(Messages.CouldNotFindWindow(), null);
					return;
				}
				// A window carrying the shorter warning title instead of the main title means the
				// tool is showing its own warning. The user is told to update it, and nothing is
				// sent to that window.
				if (title == ReflectorService.WarningWindowTitle)
				{
					string body;
					string msg = Messages.ReinstallReflector(out body);
					warningListener.Warn(msg, body);
					return;
				}
				// Any other title is only traced, and navigation still goes ahead against that
				// window.
				if (title != ReflectorService.MainWindowTitle)
				{
					string msg = Messages.UnexpectedWindow(title);
					Trace.WriteLine(msg);
				}
				openInExistingWindow(
					warningListener,
					windowHandle,
					assemblyFiles,
					cref);
			}
			catch (Exception ex)
			{
				// Any exception above lands here and is shown with the exception text as its body,
				// so Start never throws to its caller. This covers a failed process start, a
				// second failed config save, or an empty cref indexed in openInExistingWindow.
				string body;
				string msg = Messages.UnexpectedError(ex, out body);
				warningListener.Warn(msg, body);
				
			}
		}

		/// <summary>
		/// The executable is found and its version checked before anything is written. The
		/// configuration file is rewritten before the runtime check, so it is updated even when
		/// that check then stops the start. A null return means a warning was already issued.
		/// </summary>
		private Process startReflectorProcess(IWarningStatusListener warningListener, string[] assemblyFiles)
		{
			string reflectorFile = findReflectorApplication(warningListener);
			if (reflectorFile == null)
				return null;
			
			AssemblyName name = Utilities.GetAssemblyName(reflectorFile);
			if (name.Version != SupportedAssemblyVersion)
			{
				String body;
				String msg = Messages.UnknownReflectorAssembly(name.Version, SupportedAssemblyVersion, reflectorFile, out body);
				warningListener.Warn(msg, body);
				return null;
			}

			// setup Reflector.cfg
			string directory = Path.GetDirectoryName(reflectorFile);
			string cfgPath = Path.Combine(directory, "Reflector.cfg");
			// The returned path may point into the temp directory when the install directory is
			// not writable, so it, not the original, goes on the command line.
			cfgPath = setupReflectorCfg(cfgPath, assemblyFiles);

			// check Reflector.exe.config
			string configFile = Path.Combine(directory, "Reflector.exe.config");
			if (!checkReflectorAppConfig(warningListener, configFile))
				return null;

			// Double quotes keep an install path containing spaces as one argument.
			String arguments = "/configuration:" + '"' + cfgPath + '"';
			ProcessStartInfo startInfo = new ProcessStartInfo(reflectorFile, arguments);
			// ProcessStartInfo applies EnvironmentVariables only when the shell is not used, so
			// this must stay false for the settings below to reach the child.
			startInfo.UseShellExecute = false;
			startInfo.EnvironmentVariables["DTE_MainWindow"] = dte.MainWindow.HWnd.ToString();

			// disable TypeMock profiler
			TypeMockUtilities.EnableProfiler(
				startInfo.EnvironmentVariables,
				false);
			
			return Utilities.ProcessStart(startInfo);
		}

		/// <summary>
		/// Only the path stored in options counts, and only while that file exists. Otherwise the
		/// user is told how to register one, and null stops the start.
		/// </summary>
		private string findReflectorApplication(IWarningStatusListener warningListener)
		{
			string reflectorFile = Utilities.FindOptionsReflectorApplication();
			if (reflectorFile != null)
				return reflectorFile;

			warningListener.Warn(
				Messages.NotRegistered(),
				null);
			return null;
		}

		/// <summary>
		/// cref is passed whole to the controller, and its first character picks the kind. For
		/// example, 'T:System.String' selects a type and 'M:System.String.Trim' a method.
		/// </summary>
		void openInExistingWindow(IWarningStatusListener warningListener, IntPtr hWnd, string[] assemblyFiles, string cref)
		{
			global::Reflector.RemoteController rc = Utilities.CreateRemoteController(hWnd);
			if (assemblyFiles != null)
			{
				foreach (string f in assemblyFiles)
				{
					// Unloading first makes a rebuilt file be read again instead of the stale copy
					// staying loaded.
					unloadIfChanged(rc, f);
					rc.LoadAssembly(f);
				}
			}
			if (cref != null)
			{
				char memberPrefix = cref[0];
				switch (memberPrefix)
				{
					case 'M':
						rc.SelectMethodDeclaration(cref);
						break;
					case 'T':
						rc.SelectTypeDeclaration(cref);
						break;
					case 'P':
						rc.SelectPropertyDeclaration(cref);
						break;
					case 'E':
						rc.SelectEventDeclaration(cref);
						break;
					case 'F':
						rc.SelectFieldDeclaration(cref);
						break;
					// Namespaces and unknown prefixes warn and return before the window is brought
					// forward, though any assemblies above are already loaded.
					case 'N':
						warningListener.Warn(
							Messages.SelectNamespace(),
							null);
						return;
					default:
						warningListener.Warn(
							Messages.UnknownCrefPrefix(
							memberPrefix,
							cref),
							null);
						return;
				}
			}
			// Reached only when no cref was given or a selection call was made.
			Utilities.SwitchToThisWindow(hWnd);
		}

		/// <summary>
		/// reflectedFiles maps each path, as a case-sensitive Hashtable key, to the write time seen
		/// at its last load. A file recorded at time T1 that now reports T2 is unloaded, so the
		/// following LoadAssembly reads it afresh. A new path or an unchanged time only records the
		/// time.
		/// </summary>
		void unloadIfChanged(global::Reflector.RemoteController remoteController, string assemblyFile)
		{
			DateTime lastWriteTime = File.GetLastWriteTime(assemblyFile);
			if (reflectedFiles.Contains(assemblyFile))
			{
				DateTime oldLastWriteTime = (DateTime) reflectedFiles[assemblyFile];
				if (oldLastWriteTime != lastWriteTime)
					remoteController.UnloadAssembly(assemblyFile);
			}
			reflectedFiles[assemblyFile] = lastWriteTime;
		}

		/// <summary>
		/// A missing config file imposes no restriction and passes. Otherwise the current runtime
		/// must be listed as supported; failing that, the tool is still accepted when v2.0.50727 is
		/// listed and that runtime's mscorlib.dll exists. If both fail, the user is shown the
		/// supportedRuntime line to add, and false stops the start.
		/// </summary>
		static bool checkReflectorAppConfig(IWarningStatusListener warningListener, string configFile)
		{
			ReflectorAppConfigFile appConfigFile = Utilities.GetReflectorAppConfigFile(configFile);
			if (appConfigFile == null)
				return true;
			
			string systemVersion = Utilities.GetSystemVersion();
			if (!appConfigFile.IsSupportedRuntime(systemVersion))
			{
				// check latest installed .NET version
				string latest = "v2.0.50727";
				if (!appConfigFile.IsSupportedRuntime(latest) ||
					!Utilities.IsInstalledVersion(latest))
				{
					string body;
					string msg = Messages.UnknownDotNetVersion(
						systemVersion, configFile, out body);
					warningListener.Warn(msg, body);
					return false;
				}
			}
			return true;
		}
		
		/// <summary>
		/// Rebuilds the configuration so each start begins from a known state. The add-in entry
		/// points at AlneRio.Reflector.dll beside this assembly, the cache and manager sections
		/// are rebuilt for the running framework, and the assembly list is emptied. Other loaded
		/// settings are saved back unchanged.
		/// </summary>
		static string setupReflectorCfg(string cfgPath, string[] assemblyFiles)
		{
			// Read existing configuration
			ReflectorConfigFile cfgFile = Utilities.GetReflectorConfigFile(cfgPath);
			
			// Ensure the AlneRio.Reflector.dll AddIn is present
			string codePath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
			string addInPath = Path.Combine(codePath, "AlneRio.Reflector.dll");
			cfgFile.SetValue("[AddInManager]", '"' + addInPath + '"');

			// The current runtime directory
			string systemVersion = RuntimeEnvironment.GetSystemVersion();

			cfgFile.ClearSection("[AssemblyCache]");
			cfgFile.SetValue(
				"[AssemblyCache]",
				string.Format(
					'"' + @"%SystemRoot%\Microsoft.net\Framework\{0}" + '"',
					systemVersion));
			cfgFile.SetValue(
				"[AssemblyCache]",
				'"' + @"%SystemRoot%\Assembly" + '"');
			cfgFile.ClearSection("[AssemblyList]");

			cfgFile.ClearSection("[AssemblyManager]");
			foreach (string file in new String[] {
					 "mscorlib.dll",
					 "System.dll", 
					 "System.Data.dll",
					 "System.Drawing.dll",
					 "System.Web.dll",
					 "System.Windows.Forms.dll",
					 "System.Xml.dll" })
			{
				cfgFile.SetValue(
					"[AssemblyManager]",
					String.Format(
						'"' + @"%SystemRoot%\Microsoft.NET\Framework\{0}\" + file + '"',
						systemVersion));
			}
		
			// Requested assemblies follow the framework ones in the same section, each quoted so
			// paths with spaces survive.
			if (assemblyFiles != null)
			{
				foreach (string assemblyFile in assemblyFiles)
					cfgFile.SetValue("[AssemblyManager]", '"' + assemblyFile + '"');
			}

			try
			{
				cfgFile.Save(cfgPath);
			}
			catch (UnauthorizedAccessException)
			{
				// maybe the user is a Guest (i.e. on Windows XP Home)
				cfgPath = Utilities.GetTempReflectorConfigPath(cfgPath);
				cfgFile.Save(cfgPath);
			}
			
			return cfgPath;
		}
		
		public static Version SupportedAssemblyVersion = new Version("7.0.0.0");
		public const string MainWindowTitle = "Red Gate's .NET Reflector";
		
		public const string WarningWindowTitle = ".NET Reflector";

		/// <summary>
		/// The browser started by this component, reused across Start calls until it exits.
		/// </summary>
		private Process process;
		/// <summary>
		/// Path to last write time for every file sent to the running browser, read by
		/// unloadIfChanged.
		/// </summary>
		private IDictionary reflectedFiles = new Hashtable();
		private EnvDTE.DTE dte;

		#region Messages
		/// <summary>
		/// Builds user-facing text. Methods with an out body return a short summary and set the
		/// longer detail that the listener shows with it.
		/// </summary>
		public class Messages
		{
			public static string UnknownReflectorAssembly(
				Version reflectorAssemblyVersion, Version supportedAssemblyVersion, string reflectorFile, out string body)
			{
				string summary = 
					@"You appear to be using a version of .NET Reflector that AlneRio.Net isn't compatible with";
				body = String.Format(
					"Please specify alternative .NET Reflector application using 'Options > AlneRio.Net > Reflector'\r\n" +
					"or check the AlneRio.Net website (http://tool-vendor.example) for an updated version.\r\n" +
					"\r\n" +
					"The target .NET Reflector assembly has a version of '{0}' not '{1}':\r\n" +
					"{2}",
					reflectorAssemblyVersion,
					supportedAssemblyVersion,
					reflectorFile);
				return summary;
			}

			public static string UnknownDotNetVersion(
				string systemVersion, string configFile, out string body)
			{
				string summary = 
					string.Format("You appear to be using a version of .NET ({0}) that .NET Reflector doesn't know about", 
					systemVersion);
				body =
					string.Format("This can be fixed by adding the line:\r\n" +
					"<supportedRuntime version='{0}' />\r\n" +
					"  to\r\n" +
					"{1}",
					systemVersion, configFile);
				return summary;
			}

			public static string UnknownCrefPrefix(char memberPrefix, string cref)
			{
				return String.Format(@"Unknown cref prefix '{0}' in '{1}'",
					memberPrefix,
					cref);
			}

			public static string SelectNamespace()
			{
				return "Navigating to a namespace isn't supported";
			}
			public static string ReinstallReflector(out string body)
			{
				body = "When updating .NET Reflector, you will need to ensure that all instances of Visual Studio and Reflector are closed.\r\n" +
					"If you're installing Reflector in a new directory, you can register it using 'Options > AlneRio.Net > Reflector'.";
				return "It looks like .NET Reflector may require an update";
			}
			
			public static string CouldNotDownload()
			{
				return "Couldn't find the .NET Reflector application";
			}

			public static string CouldNotFindWindow()
			{
				return "Couldn't find the application window for .NET Reflector";
			}

			public static string UnexpectedWindow(string title)
			{
				return String.Format("Unexpected .NET Reflector window: '{0}'", title);
			}
			
			public static string UnexpectedError(Exception ex, out string body)
			{
				body = string.Format("{0}\r\n\r\nPlease send support@tool-vendor.example an email with the contents of this window.", ex);
				return "An unexpected error has occurred";
			}

			public static string NotRegistered()
			{
				return "Use 'Options > AlneRio.Net > Reflector' to register .NET Reflector";
			}
		}
		#endregion

		#region Other Code
		public class Utilities
		{
			public static bool FileExists(string path)
			{
				return File.Exists(path);
			}
			
			static public Process ProcessStart(ProcessStartInfo startInfo)
			{
				return Process.Start(startInfo);
			}
			
			/// <summary>
			/// Scans assemblies already loaded into the current AppDomain for an exact full-name
			/// match with the constant. Returns the local path of its code base, or null when none
			/// matches.
			/// </summary>
			static public string FindReflectorProApplication()
			{
				const string reflector =
					"Reflector, " +
					"Version=7.0.0.0, Culture=neutral, " +
					"PublicKeyToken=18ca6bb8dd6a03c3";
				foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
					if (asm.FullName == reflector)
						return new Uri(asm.CodeBase).LocalPath;
				return null;
			}
			
			/// <summary>
			/// A saved path whose file no longer exists is treated like no setting at all.
			/// </summary>
			static public string FindOptionsReflectorApplication()
			{
				OptionPageProperties options = new OptionPageProperties(
					@"Software\TortaTec\AlneRio.NET\Options");		
				string application = options.ReflectorApplication;
				if (application != null && File.Exists(application))
					return application;
				return null;
			}
			
			static public void SetOptionsReflectorApplication(string application)
			{
				OptionPageProperties options = new OptionPageProperties(
					@"Software\TortaTec\AlneRio.NET\Options");		
				options.ReflectorApplication = application;
			}
			
			/// <summary>
			/// Registers Red Gate's Reflector Pro add-in, which the given Reflector.exe holds, with
			/// Visual Studio as Visual Studio finds add-ins: an .AddIn file naming the assembly and the
			/// add-in's class (CodeMenuTweak.ReflectorAddInName) in the user's shared Addins folder.
			/// </summary>
			static public void RegisterApplication(string application)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(reflectorProAddInFile()));
				File.WriteAllText(reflectorProAddInFile(),
					"<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"no\"?>\r\n" +
					"<Extensibility xmlns=\"http://schemas.microsoft.com/AutomationExtensibility\">\r\n" +
					"\t<HostApplication>\r\n" +
					"\t\t<Name>Microsoft Visual Studio</Name>\r\n" +
					"\t\t<Version>10.0</Version>\r\n" +
					"\t</HostApplication>\r\n" +
					"\t<Addin>\r\n" +
					"\t\t<FriendlyName>.NET Reflector</FriendlyName>\r\n" +
					"\t\t<Assembly>" + System.Security.SecurityElement.Escape(application) + "</Assembly>\r\n" +
					"\t\t<FullClassName>RedGate.Reflector.Addin.Connect</FullClassName>\r\n" +
					"\t\t<LoadBehavior>1</LoadBehavior>\r\n" +
					"\t\t<CommandPreload>1</CommandPreload>\r\n" +
					"\t\t<CommandLineSafe>0</CommandLineSafe>\r\n" +
					"\t</Addin>\r\n" +
					"</Extensibility>\r\n");
			}

			/// <summary>
			/// Removes the .AddIn file that RegisterApplication writes; nothing happens when there is none.
			/// </summary>
			static public void UnregisterApplication(string application)
			{
				File.Delete(reflectorProAddInFile());
			}

			static string reflectorProAddInFile()
			{
				return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
					"Microsoft", "MSEnvShared", "Addins", "RedGate.Reflector.Addin.Connect.AddIn");
			}

			/// <summary>
			/// The dialog is owned by the given host window. Cancel yields null; otherwise the
			/// chosen path is returned unchecked.
			/// </summary>
			static public string DownloadOrLocateReflector(EnvDTE.Window ownerWindow)
			{
				using (OpenFileDialog dialog = new OpenFileDialog())
				{
					dialog.Filter = @"Red Gate's .NET Reflector|Reflector.exe";
					dialog.Title = @"Choose a local version of .NET Reflector (Reflector.exe)";
					IWin32Window owner = new Win32Window((IntPtr) ownerWindow.HWnd);
					DialogResult result = dialog.ShowDialog(owner);
					if (result == DialogResult.Cancel)
						return null;
					return dialog.FileName;
				}
			}

			/// <summary>
			/// Adapts a raw window handle to the IWin32Window that ShowDialog needs as an owner.
			/// </summary>
			class Win32Window : IWin32Window
			{
				public Win32Window(IntPtr handle)
				{
					this.handle = handle;
				}
				IntPtr handle;
				public IntPtr Handle
				{
					get
					{
						return handle;
					}
				}
			}

			/// <summary>
			/// Expands the fixed location, then compares it with the given path, ignoring case
			/// under the invariant culture.
			/// </summary>
			static public bool IsLegacyReflectorLocation(string application)
			{
				string legacyLocation = Environment.ExpandEnvironmentVariables(
					@"%LOCALAPPDATA%\TortaTec\AlneRio.Net 3\Reflector\Reflector.exe");
				return legacyLocation.ToLower(CultureInfo.InvariantCulture).Equals(
					application.ToLower(CultureInfo.InvariantCulture));
			}
			
			static public AssemblyName GetAssemblyName(string assemblyFile)
			{
				return AssemblyName.GetAssemblyName(assemblyFile);
			}
			
			/// <summary>
			/// A missing file still yields an unloaded configuration object, so setupReflectorCfg
			/// can fill it and Save creates the file.
			/// </summary>
			static public ReflectorConfigFile GetReflectorConfigFile(string configFileName)
			{
				ReflectorConfigFile configFile =
					new ReflectorConfigFile(configFileName);
				if (File.Exists(configFileName))
					configFile.Load();
				return configFile;
			}
			
			/// <summary>
			/// Keeps only the file name, so Reflector.cfg in any directory maps to Reflector.cfg in
			/// the temp directory.
			/// </summary>
			static public string GetTempReflectorConfigPath(string path)
			{
				string fileName = Path.GetFileName(path);
				return Path.Combine(
					Path.GetTempPath(),
					fileName);
			}

			static public TextWriter CreateStreamWriter(string path, bool append)
			{
				return new StreamWriter(path, append);
			}
		
			/// <summary>
			/// Polls millis/100 times; 5000 gives 50 rounds of up to 100 ms each. Zero comes back
			/// when the process exits first or no window appears in time. A value under 100 gives
			/// no rounds and always returns zero.
			/// </summary>
			static public IntPtr WaitForMainWindowHandle(
				ref string title, Process process, int millis)
			{
				int time = millis/100;
				for (int n = 0; n < time; n++)
				{
					IntPtr windowHandle = process.MainWindowHandle;
					if (windowHandle != IntPtr.Zero)
					{
						title = process.MainWindowTitle;
						return windowHandle;
					}
					if (process.WaitForExit(100))
					{
						break;
					}
					// Process caches MainWindowHandle and MainWindowTitle, so Refresh lets the
					// next round see a newly created window.
					process.Refresh();
				}
				return IntPtr.Zero;
			}
		
			[DllImport("user32.dll", SetLastError=false)]
			static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);
			static public void SwitchToThisWindow(IntPtr hWnd)
			{
				SwitchToThisWindow(hWnd, true);
			}
			
			static public global::Reflector.RemoteController CreateRemoteController(IntPtr hWnd)
			{
				return new global::Reflector.RemoteController(hWnd);
			}
			
			/// <summary>
			/// Null means there is no config file. The reader is disposed as soon as the
			/// constructor returns, so parsing has to finish inside the constructor.
			/// </summary>
			static public ReflectorAppConfigFile GetReflectorAppConfigFile(string configFile)
			{
				if (!File.Exists(configFile))
					return null;
				using (StreamReader reader = new StreamReader(configFile))
					return new ReflectorAppConfigFile(reader);
			}
			
			static public string GetSystemVersion()
			{
				return RuntimeEnvironment.GetSystemVersion();
			}
			
			/// <summary>
			/// Takes the runtime directory, trims its trailing backslash, moves up to the parent
			/// Framework folder, and appends version. The version counts as installed when
			/// mscorlib.dll exists there. The trim matters because GetDirectoryName of a path
			/// ending in a backslash returns that same directory.
			/// </summary>
			static public bool IsInstalledVersion(string version)
			{
				string dir = RuntimeEnvironment.GetRuntimeDirectory();
				dir = dir.TrimEnd(@"\".ToCharArray());
				dir = Path.GetDirectoryName(dir);
				dir = Path.Combine(dir, version);
				string file = Path.Combine(dir, "mscorlib.dll");
				return File.Exists(file);
			}
		}
		#endregion
	}
}
