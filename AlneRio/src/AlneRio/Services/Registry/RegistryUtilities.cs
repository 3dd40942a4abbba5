/*
 * Reads a registry value under the current user, else the local machine; the first key that exists
 * decides, even without the value, and null results when neither key exists.
 */
using System.Windows.Forms;
using Microsoft.Win32;

namespace AlneRio.Services.Registry {
	class RegistryUtilities {
		internal static object FindHKMU(string key, string name) {
			using (RegistryKey user = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key))
				if (user != null)
					return (string) user.GetValue(name);

			using (RegistryKey machine = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key))
				if (machine != null)
					return (string) machine.GetValue(name);

			return null;
		}
	}
}
