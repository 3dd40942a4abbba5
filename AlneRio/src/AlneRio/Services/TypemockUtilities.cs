/*
 * Locates an installed TypeMock through the registry and prepares test processes for it. Find
 * reads InstallDir and CurrentVersion and returns an instance only when IsInstalled accepts them.
 * The instance methods then check compatibility with NCover, locate TMockRunner.exe and rewrite a
 * ProcessStartInfo so the runner launches the target with another profiler linked. EnableProfiler
 * switches the TypeMock CLR profiler through the COR_PROFILER and COR_ENABLE_PROFILING environment
 * variables, and warnings go to the supplied IWarningListener.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Specialized;

using Microsoft.Win32;

using AlneRio.TestRunner;

using System.Globalization;
using System.Security.Principal;

namespace AlneRio.Services
{
	public class TypeMockUtilities
	{
		/// <summary>
		/// The COM server GUID for the TypeMock profiler.
		/// </summary>
		public const string TYPEMOCK_PROFILER = "{B146457E-9AED-4624-B1E5-968D274416EC}";

		public class TypeMockInfo
		{
			public string InstallDir;
			public string CurrentVersion;
			/// <summary>
			/// Returns null when the key is absent; either value may still be null, and IsInstalled
			/// reports that case.
			/// </summary>
			public static TypeMockInfo FindInRegistry()
			{
				using (RegistryKey installKey = RegistryUtilities.OpenSoftware32Key(true, @"TypeMock\TypeMock.NET"))
				{
					if (installKey == null)
						return null;
					TypeMockInfo info = new TypeMockInfo();
					info.InstallDir = (string)installKey.GetValue("InstallDir");
					info.CurrentVersion = (string)installKey.GetValue("CurrentVersion");
					return info;
				}
			}
		}

		
		/// <summary>
		/// Returns null when TypeMock is not installed, so an instance returned here always holds a
		/// non-null InstallDir and CurrentVersion.
		/// </summary>
		public static TypeMockUtilities Find(IWarningListener warningListener)
		{
			TypeMockInfo info = TypeMockInfo.FindInRegistry();
			if (!IsInstalled(info, warningListener))
				return null;
			return new TypeMockUtilities(info);
		}

		public class Utilities
		{
			/// <summary>
			/// Convenience method to isolate external dependency for testing/mocking.
			/// </summary>
			public static bool DirectoryExists(string path)
			{
				return Directory.Exists(path);
			}

			/// <summary>
			/// Convenience method to isolate external dependency for testing/mocking.
			/// </summary>
			public static bool FileExists(string path)
			{
				return File.Exists(path);
			}

			/// <summary>
			/// Checks if current account has administrator rights. 
			/// </summary>
			public static bool IsAdministrator()
			{
				WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
				return principal.IsInRole(WindowsBuiltInRole.Administrator);
			}

			/// <summary>
			/// Determines whether a registry key and its contained value exists.
			/// </summary>
			/// <param name="key">The key.</param>
			/// <param name="subKeyName">Name of the sub key.</param>
			/// <param name="valueName">Name of the value.</param>
			public static bool RegistryValueExists(RegistryKey key, string subKeyName, string valueName)
			{
				using (RegistryKey subKey = key.OpenSubKey(subKeyName))
				{
					if (subKey == null)
						return false;
					return subKey.GetValue(valueName) != null;
				}
			}
		}
		/// <summary>
		/// Figure out the 'correct' version of NCover Profiler COM object.
		/// </summary>
		public static string FindNCoverProfilerName(Version version)
		{
			// Example ranges: 1.3.x gives "NCover1.3", 1.5 up to 2.0 gives "NCover", 2.0 and above
			// gives "NCover2.0", and versions in between, such as 1.4, give null.
			if (version >= new Version("1.3") && version <= new Version("1.3." + UInt16.MaxValue))
				return "NCover1.3";
			else if (version >= new Version("1.5") && version < new Version("2.0"))
				return "NCover";
			else if (version >= new Version("2.0"))
				return "NCover2.0";
			return null;
		}

		public bool IsCompatible(IWarningListener warningListener, 
			Version ncoverVersion, string targetVersion, bool is32Bit)
		{
			// CurrentVersion must parse as a Version, otherwise the Version constructor throws.
			Version tmockVersion = new Version(typeMockInfo.CurrentVersion);
			// NCover 3.0 or later with TypeMock before 6.0.3 needs the profiler CLSID registered
			// for the current user or administrator rights; when both are missing, it writes two
			// warnings and returns false.
			if (ncoverVersion >= new Version("3.0.0")
				&& tmockVersion < new Version("6.0.3"))
			{
				//find registration of the profiler for the current user
				if (!existsForLocalUser("{9721F7EB-5F92-447C-9F75-79278052B7BA}", is32Bit))
				{
					if (!Utilities.IsAdministrator())
					{
						warningListener.WriteLine(
							"Typemock Isolator 6.0.3 or greater is required to run with NCover as a non-admin user.");
						warningListener.WriteLine(
							"(Close Visual Studio and 'Shift + right-click > Run as administrator' on shortcut)");
						return false;
					}
				}
			}

			// Regardless of the NCover version, a target framework string starting with "v4."
			// requires TypeMock above 6.0.2.
			if (targetVersion.StartsWith("v4."))
			{
				Version tmockClr4Version = new Version(typeMockInfo.CurrentVersion);
				if (tmockClr4Version <= new Version("6.0.2"))
				{
					warningListener.WriteLine(
						"Typemock Isolator 6.0.3 or greater is required to run with NCover on .NET 4.0.");
					return false;
				}
			}

			return true;
		}

		private static bool existsForLocalUser(string clsid, bool is32Bit)
		{
			// Builds a CLSID InprocServer32 key path under Software\Classes in HKEY_CURRENT_USER;
			// passing a null value name checks that the key's default value exists.
			string keyName = @"Software\Classes";
			if (!is32Bit)
				keyName = Path.Combine(keyName, @"Wow6432Node");
			keyName = Path.Combine(keyName, string.Format(@"CLSID\{0}\InprocServer32", clsid));
			return Utilities.RegistryValueExists(Microsoft.Win32.Registry.CurrentUser, keyName, null);
		}

		public bool RunWithTypeMock(ProcessStartInfo startInfo, string profiler, bool is32Bit,
			IWarningListener warningListener)
		{
			string runner = FindTMockRunner(is32Bit, warningListener);
			if (runner == null)
				return false;
			// Example: with target run.exe, arguments /x and profiler NCover, FileName becomes the
			// runner path and Arguments becomes -link NCover -first "run.exe" /x.
			string runnerTarget = '"' + startInfo.FileName + '"';
			startInfo.FileName = runner;
			startInfo.Arguments = string.Format(@"-link {0} -first {1} {2}",
				profiler, runnerTarget, startInfo.Arguments);
			// The TypeMock profiler is switched off in the environment, leaving TypeMock to be
			// started through the -link arguments.
			EnableProfiler(startInfo.EnvironmentVariables, false);
			return true;
		}

		/// <summary>
		/// Locates TMockRunner.exe tool.
		/// </summary>
		public string FindTMockRunner(bool is32Bit, IWarningListener warningListener)
		{
			string installDir = typeMockInfo.InstallDir;
			// For 64-bit runs with TypeMock before 5.0.0, InstallDir is searched with " (x86)"
			// removed; a missing directory gives two warnings and null.
			if (!is32Bit)
			{
				//TMock 4.1/5.0/5.1 x86 is installed in 'x86' subfolder
				string currentVersion = typeMockInfo.CurrentVersion;
				if (new Version(currentVersion) < new Version("5.0.0"))
				{
					installDir = installDir.Replace(" (x86)", "");
					if (!Utilities.DirectoryExists(installDir))
					{
						warningListener.WriteLine("Couldn't find Typemock Isolator 64-bit at: " + installDir);
						warningListener.WriteLine("Please ensure that 64-bit version is installed.");
						return null;
					}
				}
			}

			// Returns null with a warning when TMockRunner.exe is absent.
			string runner = Path.Combine(installDir, "TMockRunner.exe");
			if (!Utilities.FileExists(runner))
			{
				warningListener.WriteLine("Couldn't find TMockRunner application at: " + runner);
				return null;
			}
			return runner;
		}

		public static void EnableProfiler(StringDictionary environmentVariables, bool enable)
		{
			// Enabling always overwrites COR_PROFILER with the TypeMock GUID.
			if (enable)
			{
				environmentVariables["COR_PROFILER"] = TYPEMOCK_PROFILER;
				environmentVariables["COR_ENABLE_PROFILING"] = "0x1";
			}
			else
			{
				string profiler = environmentVariables["COR_PROFILER"];
				if (profiler != null)
				{
					// Disabling changes only COR_ENABLE_PROFILING, and only when COR_PROFILER
					// names TypeMock (compared upper-case); another tool's profiler is left alone,
					// and COR_PROFILER itself is kept.
					if (profiler.ToUpper(CultureInfo.InvariantCulture)
						== TYPEMOCK_PROFILER)
					{
						environmentVariables["COR_ENABLE_PROFILING"] = "0x0";
					}
				}
			}
		}

		public TypeMockUtilities(TypeMockInfo typeMockInfo) {
			this.typeMockInfo = typeMockInfo;
		}

		private TypeMockInfo typeMockInfo;

		/// <summary>
		/// Missing info or a missing install directory fails silently, while missing InstallDir or
		/// CurrentVersion values also write a warning.
		/// </summary>
		public static bool IsInstalled(TypeMockInfo typeMockInfo, IWarningListener warningListener)
		{
			if (typeMockInfo == null)
				return false;
			string installDir = typeMockInfo.InstallDir;
			if (installDir == null)
			{
				warningListener.WriteLine("Couldn't find Typemock Isolator's 'InstallDir' registry entry.");
				return false;
			}
			if (!Utilities.DirectoryExists(installDir))
				return false;
			string currentVersion = typeMockInfo.CurrentVersion;
			if (currentVersion == null)
			{
				warningListener.WriteLine("Couldn't find Typemock Isolator's 'CurrentVersion' registry entry.");
				return false;
			}
			return true;
		}
	}
}
