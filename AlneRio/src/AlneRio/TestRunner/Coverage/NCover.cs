/*
 * Locates coverage tools and opens coverage files in the explorer application.
 * NCoverExplorerApplication reads the explorer's path and version from one of two registry
 * locations. It either forwards files to a window it started earlier, using RemoteController's
 * WM_COPYDATA message, or starts a new process. NCoverUtilities.FindPreferredNCover chooses an
 * NCoverInfo among installed and packaged console installations, which NCoverEnvironment reads
 * from the registry. File and runtime checks go through the nested Utilities class.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using AlneRio.Services;

namespace AlneRio.TestRunner.Coverage {
	public class NCoverExplorerApplication {

		/// <summary>
		/// The process this instance last started; only its window is reused for later Open calls.
		/// </summary>
		Process process;

		[DllImport("user32.dll")]
		private static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);
		
		/// <summary>
		/// True when the registry yields an Application path; the file itself is not checked.
		/// </summary>
		public bool IsAvailable {
			get {
				if (Application==null) return false;
				return true;
			}
		}

		public Version Version {
			get {
				using (RegistryKey ncoverexplorerKey = findNCoverExplorerKey()) {
					if (ncoverexplorerKey==null) {
						Trace.WriteLine("Couldn't find NCoverExplorer registry key.");
						return null;
					}
					string version = (string) ncoverexplorerKey.GetValue("CurrentVersion");
					if (version==null) {
						Trace.WriteLine("Couldn't find '" + ncoverexplorerKey.Name + "|CurrentVersion'");
						return null;
					}
					// A malformed CurrentVersion string makes the Version constructor throw.
					return new Version(version);
				}
			}
		}

		public string Application {
			get {
				using (RegistryKey ncoverexplorerKey = findNCoverExplorerKey()) {
					if (ncoverexplorerKey==null) {
						Trace.WriteLine("Couldn't find NCoverExplorer registry key.");
						return null;
					}
					string application = (string) ncoverexplorerKey.GetValue("Application");
					if (application==null) {
						Trace.WriteLine("Couldn't find '" + ncoverexplorerKey.Name + "|Application'");
						return null;
					}
					return application;
				}
			}
		}

		public void Open(string[] files) {
			// Falls back to a new process when there is no live process with a main window or when
			// reaching it fails.
			if (openInExistingWindow(files)) return;
			openInNewWindow(files);
		}

		bool openInExistingWindow(string[] files) {
			try {
				if (process==null) return false;
				if (process.HasExited) return false;
				IntPtr mainWindowHandle = process.MainWindowHandle;
				if (mainWindowHandle==IntPtr.Zero) return false;
				string arguments = toRemoteControllerArguments(files);
				NCoverExplorer.Core.Utilities.RemoteController.Send(mainWindowHandle, arguments);
				SwitchToThisWindow(mainWindowHandle, true);
				return true;
			}
			catch (Exception exception) {
				Trace.WriteLine(exception);
				return false;
			}
		}

		static string toRemoteControllerArguments(string[] files) {
			string args = "";
			// Joined with semicolons and no quoting: {"a.xml", "b.xml"} becomes "a.xml;b.xml".
			foreach (string file in files) {
				if (args.Length!=0) args += ";";
				args += file;
			}
			return args;
		}

		void openInNewWindow(string[] files) {
			string arguments = toProcessArguments(files);
			// Versions from 3.0.17 on receive the extra //tdnet switch.
			if (Version >= new Version("3.0.17")) {
				arguments += " //tdnet";
			}

			ProcessStartInfo processStartInfo = new ProcessStartInfo(Application, arguments);
			// EnvironmentVariables only take effect when UseShellExecute is false, so the
			// EnableProfiler change reaches the child process.
			processStartInfo.UseShellExecute = false;
			TypeMockUtilities.EnableProfiler(processStartInfo.EnvironmentVariables, false);
			this.process = Process.Start(processStartInfo);
		}

		static string toProcessArguments(string[] files) {
			string args = "";
			foreach (string file in files) {
				if (args.Length!=0) args += " ";
				// Each path is quoted so spaces survive: {"C:\a b.xml", "c.xml"} becomes "\"C:\a
				// b.xml\" \"c.xml\"".
				args += "\"" + file + "\"";
			}
			return args;
		}

		static RegistryKey findNCoverExplorerKey() {
			// The first location found wins; the returned key is disposed by the caller's using
			// block.
			RegistryKey gnosoKey = RegistryUtilities.FindHKMUSoftware32KeyWithFile("Gnoso\\NCoverExplorer", "Application");
			if (gnosoKey!=null) return gnosoKey;
			return RegistryUtilities.FindHKMUSoftware32KeyWithFile("KiwiNova\\NCoverExplorer", "Application");
		}
	}
	
	
	public class NCoverInfo {
		#region Constructors
		private NCoverInfo() {}

		/// <summary>
		/// The shorter constructors chain to the five-argument one, passing null for the profiler
		/// identifiers they omit.
		/// </summary>
		public NCoverInfo(string installDir, string application, Version version) : this(installDir, application, version, null, null) {}
		public NCoverInfo(string installDir, string application, Version version, string profilerCLSID) : this(installDir, application, version, profilerCLSID, null) {}
		public NCoverInfo(string installDir, string application, Version version, string profilerCLSID, string profilerProgID) {
			this.installDir = installDir;
			this.application = application;
			this.version = version;
			this.profilerCLSID = profilerCLSID;
			this.profilerProgID = profilerProgID;
		}
		#endregion

		#region Properties
		string installDir;
		public string InstallDir {
			get { return installDir; }
		}

		string application;
		public string Application {
			get { return application; }
		}
		
		Version version;
		public Version Version {
			get { return version; }
		}
		
		string profilerCLSID;
		public string ProfilerCLSID {
			get { return profilerCLSID; }
		}

		string profilerProgID;
		public string ProfilerProgID {
			get { return profilerProgID; }
		}
		#endregion
	}

	public class NCoverUtilities {
		public static NCoverInfo FindPreferredNCover(NCoverEnvironment environment, String targetRuntimeVersion) {
			// The installation found by FindInstalledGnosoNCover comes first, without any version
			// check.
			NCoverInfo gnosoNCover = environment.FindInstalledGnosoNCover();
			if (gnosoNCover!=null) return gnosoNCover;

			NCoverInfo packagedNCover15 = environment.FindPackagedNCover15();
			NCoverInfo codeMortemNcover = environment.FindInstalledCodeMortemNCover();
			if (codeMortemNcover!=null) {
				// The other installed one beats packaged 1.5 only if its version is at least as
				// high; e.g. 1.5.8 against 1.5.8 picks the installed one, while 1.5.4 does not.
				if (packagedNCover15==null || codeMortemNcover.Version >= packagedNCover15.Version) {
					return codeMortemNcover;
				}
			}

			// When IsDotNet2Available holds, this returns the packaged 1.5 info even if that is
			// null; packaged 1.3 is tried only for the v1.1.4322 target.
			if (environment.IsDotNet2Available()) return packagedNCover15; 
			if (targetRuntimeVersion=="v1.1.4322") {
				return environment.FindPackagedNCover13();
			}
			return null;
		}
	}

	public class NCoverEnvironment {

		public NCoverInfo FindInstalledCodeMortemNCover() {
			return findNCoverInfo("Software\\Code Mortem\\NCover");
		}
		public NCoverInfo FindInstalledGnosoNCover() {
			return findNCoverInfo("SOFTWARE\\Gnoso\\NCover");
		}
		public NCoverInfo FindPackagedNCover15() {
			return findNCoverInfo("SOFTWARE\\TortaTec\\AlneRio.NET\\NCover\\1.5");
		}
		public NCoverInfo FindPackagedNCover13() {
			return findNCoverInfo("SOFTWARE\\TortaTec\\AlneRio.NET\\NCover\\1.3");
		}
		public bool IsDotNet2Available() {
			return Utilities.IsRuntimeVersionAvailable( "v2.0.50727" );
		}

		static NCoverInfo findNCoverInfo(string key) {
			// InstallDir and CurrentVersion are required. Application defaults to
			// NCover.Console.exe in InstallDir and must exist on disk. The profiler identifiers
			// are optional and may be null.
			string installDir = Utilities.FindHKMU(key, "InstallDir");
			if (installDir==null) return null;
			
			string application = Utilities.FindHKMU(key, "Application");
			if (application==null) application = Path.Combine(installDir, "NCover.Console.exe");
			if (!Utilities.FileExists(application)) {
				Trace.WriteLine(String.Format("File at '{0}' doesn't exist.", application));
				return null;
			}

			string version = Utilities.FindHKMU(key, "CurrentVersion");
			if (version==null) return null;

			string profilerCLSID = Utilities.FindHKMU(key, "ProfilerCLSID");
			string profilerProgID = Utilities.FindHKMU(key, "ProfilerProgID");
			return new NCoverInfo(installDir, application, new Version(version), profilerCLSID, profilerProgID);
		}

		public class Utilities {

			public static bool FileExists(string path) {
				return File.Exists(path);
			}

			public static string FindHKMU(string keyName, string name) {
				return RegistryUtilities.FindHKMU(keyName, name);
			}

			public static bool IsRuntimeVersionAvailable( string version ) {
				string runtimeDirectory = RuntimeEnvironment.GetRuntimeDirectory();
				// The trailing separator is dropped so GetDirectoryName returns the parent:
				// C:\fw\vX\ becomes C:\fw\vX, whose parent C:\fw is then searched for the
				// requested version's mscorlib.dll.
				if( runtimeDirectory.EndsWith( @"\" ) )
					runtimeDirectory = runtimeDirectory.Substring( 0, runtimeDirectory.Length-1 );
				string directory = Path.GetDirectoryName( runtimeDirectory );
				string versionDirectory = Path.Combine( directory, version );
				string mscorlib = Path.Combine( versionDirectory, "mscorlib.dll" );
				return File.Exists( mscorlib );
			}
		}
	}
}

namespace NCoverExplorer.Core.Utilities {

    using System;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Windows.Forms;


    /// <summary>
    /// Marker attribute with no members; here it tags the private constructor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Constructor | AttributeTargets.Method)]
	internal class CoverageExcludeAttribute : Attribute {}

    public sealed class RemoteController {

        /// <summary>
        /// Win32 WM_COPYDATA message id (0x4A), which carries a block of data to another process's
        /// window.
        /// </summary>
        private const short WM_COPYDATA = 74;

        /// <summary>
        /// Mirrors the Win32 COPYDATASTRUCT: a pointer-sized tag left zero, the byte count and a
        /// pointer to the data.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CopyDataStruct {
            public IntPtr Padding;
            public Int32 Size;
            public IntPtr Buffer;
        }

        [DllImport("user32.dll")]
        private static extern bool SendMessage(IntPtr hWnd, Int32 Msg, IntPtr wParam, ref CopyDataStruct lParam);

        [CoverageExclude]
        private RemoteController() {}


        public static string Receive(Message m) {
            // The sender's struct is marshaled from lParam, and its Size bytes are decoded as
            // UTF-16 to match Send.
            CopyDataStruct copyData = (CopyDataStruct) m.GetLParam(typeof(CopyDataStruct));

            byte[] buffer = new byte[copyData.Size];
            Marshal.Copy(copyData.Buffer, buffer, 0, copyData.Size);
            return System.Text.Encoding.Unicode.GetString(buffer);
        }

        public static bool Send(IntPtr hWnd, string message) {
            if (hWnd!=IntPtr.Zero) {
                char[] messageChars = message.ToCharArray();

                CopyDataStruct copyData;
                copyData.Padding = IntPtr.Zero;
                // UTF-16 needs two bytes per char, so "a;b" is sent as 6 bytes; no terminating
                // null is added, and the receiver relies on Size.
                copyData.Size = messageChars.Length * 2;
                copyData.Buffer = Marshal.AllocHGlobal(copyData.Size);
            
                Marshal.Copy(messageChars, 0, copyData.Buffer, messageChars.Length);
                // SendMessage returns only after the target window has handled the message, so the
                // buffer can be freed right after.
                bool isSuccessful = SendMessage(hWnd, WM_COPYDATA, IntPtr.Zero, ref copyData);
                Marshal.FreeHGlobal(copyData.Buffer);
                return isSuccessful;
            }
            return false;
        }
    }
}
