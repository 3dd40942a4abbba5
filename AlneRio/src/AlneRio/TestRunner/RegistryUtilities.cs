using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace AlneRio.TestRunner {
	/// <summary>
	/// Registry look-ups of the test runners: a value of the current user, else of the local machine
	/// (HKMU), and the 32-bit SOFTWARE keys of other tools. A 64-bit process reads the machine's
	/// 32-bit keys under SOFTWARE\Wow6432Node; the per-user keys keep the plain path.
	/// </summary>
	public class RegistryUtilities {
		/// <summary>
		/// The value <paramref name="name"/> of <paramref name="key"/> under HKCU, or, if that is
		/// missing, under HKLM; null if neither has it.
		/// </summary>
		public static string FindHKMU(string key, string name) {
			using (RegistryKey user = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key)) {
				if (user != null) {
					string value = user.GetValue(name) as string;
					if (value != null) return value;
				}
			}

			using (RegistryKey machine = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key)) {
				if (machine != null)
					return machine.GetValue(name) as string;
			}

			return null;
		}

		/// <summary>
		/// Opens SOFTWARE\<paramref name="relativeKey"/> of the local machine (32-bit view) or of
		/// the current user, read-only; null if it doesn't exist.
		/// </summary>
		public static RegistryKey OpenSoftware32Key(bool localMachine, string relativeKey) {
			if (!localMachine)
				return Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\" + relativeKey);

			string software = @"SOFTWARE\";
			if (Marshal.SizeOf(typeof(IntPtr)) == 8)
				software += @"Wow6432Node\";
			return Microsoft.Win32.Registry.LocalMachine.OpenSubKey(software + relativeKey);
		}

		/// <summary>
		/// The first of the current user's and the local machine's SOFTWARE\<paramref name="relativeKey"/>
		/// whose value <paramref name="valueName"/> names an existing file; null if none does.
		/// The caller closes the key.
		/// </summary>
		public static RegistryKey FindHKMUSoftware32KeyWithFile(string relativeKey, string valueName) {
			foreach (bool localMachine in new bool[] { false, true }) {
				RegistryKey key = OpenSoftware32Key(localMachine, relativeKey);
				if (key == null) continue;

				string file = key.GetValue(valueName) as string;
				if (file != null && File.Exists(file))
					return key;

				key.Close();
			}
			return null;
		}
	}
}
