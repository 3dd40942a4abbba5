/*
 * Locates the installed browser plug-in runtime through the registry. It reads the file path
 * registered for a fixed CLSID, takes that file's folder, and parses the folder name as the
 * runtime version. Any missing key or unparsable name yields null, which callers treat as "not
 * installed".
 */
using System;
using Microsoft.Win32;
using System.IO;

namespace SilverlightExecute.TestRunner
{
	public class SilverlightRegistry
	{
		public static Version FindVersion()
		{
			try {
				string directory = FindDirectory();
				if (directory == null) return null;
				string version = Path.GetFileName(directory);
				return new Version(version);
			}
			catch (Exception ex) {
				System.Diagnostics.Trace.WriteLine(ex);
				return null;
			}
		}

		public static string FindDirectory()
		{
			string npctrlFile = findNpctrlFile();
			if (npctrlFile == null) return null;

			return Path.GetDirectoryName(npctrlFile);
		}

		private static string findNpctrlFile()
		{
			string key = @"SOFTWARE\Classes\CLSID\{DFEAF541-F3E1-4c24-ACAC-99C30715084A}\InprocServer32";
			using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(key)) {
				if (registryKey == null) return null;
				// Reads the key's default (unnamed) value, which holds the registered file's path.
				return (string)registryKey.GetValue(null);
			}
		}
	}
}
