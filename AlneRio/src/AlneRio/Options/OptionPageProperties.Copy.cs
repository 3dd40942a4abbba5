/*
 * Stores add-in options as per-user registry values under a root key passed to the constructor,
 * with one subkey per category such as General or Reflector. Each getter opens its subkey
 * read-only, reads one value and closes the key, falling back to a default when the subkey or
 * value is absent. Each setter creates the subkey if needed and writes at once, so nothing is
 * cached between calls. Booleans are kept as 1 or 0 integers, strings as string values and arrays
 * as multi-string values, with null deleting the value.
 */
namespace AlneRio.Options {
	using System;
	using System.IO;
	using System.Collections;
	using System.Diagnostics;
	using Microsoft.Win32;
	using System.Runtime.InteropServices;

	/// <summary>
	/// Used to store options in the root of the specified
	/// registry path.
	/// </summary>
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class OptionPageProperties
    {
		//original registry key
		public const string OptionsRegistryRoot = @"Software\TortaTec\AlneRio.NET\Options";
		//current registry key to use
		private readonly string optionsRegistryRoot;

		public OptionPageProperties(string optionsRegistryRoot) {
			// The root is taken relative to the current user's hive, and each category is joined
			// to it with Path.Combine, giving root\General for example.
			this.optionsRegistryRoot = optionsRegistryRoot;
		}

		/// <summary>
		/// Effectively cleans the Options (removes all configuration).
		/// </summary>
		public void Reset() {
			// DeleteSubKeyTree throws when the key is missing, so existence is checked first; a
			// missing tree means there is nothing to clear.
			if (subKeyExists(Registry.CurrentUser, this.optionsRegistryRoot)) {
				Registry.CurrentUser.DeleteSubKeyTree(this.optionsRegistryRoot);
			}
		}

		private static bool subKeyExists(RegistryKey key, string subKeyName) {
			using (RegistryKey subKey = key.OpenSubKey(subKeyName)) {
				return subKey != null;
			}
		}

		public string Categories {
			get { return getValue("General", "Categories"); }
			set { setValue("General", "Categories", value); }
		}

		public string CategoriesFilter {
			get { return getValue("General", "CategoriesFilter"); }
			set { setValue("General", "CategoriesFilter", value); }
		}

		public bool CacheProcess {
			// Every boolean option reads as true when nothing is stored.
			get { return getValue("General", "CacheProcess", true); }
			set { setValue("General", "CacheProcess", value); }
		}

		public bool ActivateOutputWindow {
			get { return getValue("General", "ActivateOutputWindow", true); }
			set { setValue("General", "ActivateOutputWindow", value); }
		}

		public bool HideOutput {
			get { return getValue("General", "HideOutput", true); }
			set { setValue("General", "HideOutput", value); }
		}

		public bool AnyCPU32Bit {
			get { return getValue("General", "AnyCPU32Bit", true); }
			set { setValue("General", "AnyCPU32Bit", value); }
		}

		public string ReflectorApplication {
			get { return getStringValue("Reflector", "Application", null); }
			set { setValue("Reflector", "Application", value); }
		}

		public string[] CoverAssemblies {
			get {
				// A missing value or an unexpected registry type both arrive here as null and are
				// passed on as null, not as an empty array.
				string[] rawAssemblies = getValue("General", "CoverAssemblies", null);
				if (rawAssemblies == null) {
					return null;
				}
				ArrayList assemblies = new ArrayList();
				foreach (string raw in rawAssemblies) {
					// Each stored string may hold several names joined by ';'; for example
					// {"a.dll; b.dll;"} yields {"a.dll", "b.dll"} after trimming and dropping the
					// empty piece.
					foreach (string assembly in raw.Split(new char[] {';'})) {
						string trimmed = assembly.Trim();
						// An upgraded ";" could read back as an empty string.
						if (trimmed == "") {
							continue;
						}
						assemblies.Add(trimmed);
					}
				}
				return (string[])assemblies.ToArray(typeof(string));
			}
			set { setValue("General", "CoverAssemblies", value); }
		}

		private void setValue(string category, string name, bool value) {
			string subKeyName = Path.Combine(optionsRegistryRoot, category);
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subKeyName)) {
				// True is written as 1 and false as 0, which SetValue stores as a DWORD.
				int rawValue = value ? 1 : 0; // Convert.ToInt32 is very expensive
				key.SetValue(name, rawValue);
			}
		}

		private bool getValue(string category, string name, bool defaultValue) {
			string subKeyName = Path.Combine(optionsRegistryRoot, category);
			RegistryKey key = null;
			try {
				key = Registry.CurrentUser.OpenSubKey(subKeyName, false);
				if (key == null) {
					return defaultValue;
				}
				object rawValue = key.GetValue(name);
				// A value not stored as an integer, such as a hand-written string, yields the
				// default; any nonzero integer, e.g. 5, reads as true.
				if (rawValue == null || !(rawValue is int)) {
					return defaultValue;
				}
				//Convert.ToInt32 is very expensive so we sacrifice nice design for speed
				int value = (int)rawValue;
				return value == 0 ? false : true;
			} finally {
				if (key != null) key.Close();
			}
		}

		private string getStringValue(string category, string name, string defaultValue) {
			string subKeyName = Path.Combine(optionsRegistryRoot, category);
			RegistryKey key = null;
			try {
				key = Registry.CurrentUser.OpenSubKey(subKeyName, false);
				if (key == null) {
					return defaultValue;
				}
				return (string)key.GetValue(name, defaultValue);
			} finally {
				if (key != null) key.Close();
			}
		}

		private void setValue(string category, string name, string value) {
			string subKeyName = Path.Combine(optionsRegistryRoot, category);
			RegistryKey key = Registry.CurrentUser.CreateSubKey(subKeyName);
			try {
				if (value != null) {
					key.SetValue(name, value);
				} else {
					// Passing false means an absent value raises no error, so clearing an option
					// twice changes nothing.
					key.DeleteValue(name, false);
				}
			} finally {
				if (key != null) key.Close();
			}
		}

		private string getValue(string category, string name) {
			string subKeyName = Path.Combine(optionsRegistryRoot, category);
			RegistryKey key = null;
			try {
				key = Registry.CurrentUser.OpenSubKey(subKeyName, false);
				if (key == null) {
					return null;
				}
				return (string)key.GetValue(name);
			} finally {
				if (key != null) key.Close();
			}
		}

		private void setValue(string category, string name, string[] values) {
			string subKeyName = Path.Combine(optionsRegistryRoot, category);
			RegistryKey key = Registry.CurrentUser.CreateSubKey(subKeyName);
			try {
				if (values != null) {
					key.SetValue(name, values);
				} else {
					key.DeleteValue(name, false);
				}
			} finally {
				if (key != null) key.Close();
			}
		}

		private string[] getValue(string category, string name, string[] defaultValue) {
			string subKeyName = Path.Combine(optionsRegistryRoot, category);
			RegistryKey key = null;
			try {
				key = Registry.CurrentUser.OpenSubKey(subKeyName, false);
				if (key == null) {
					// A missing subkey yields null whatever defaultValue holds.
					return null;
				}
				object value = key.GetValue(name, defaultValue);
				if (value == null) {
					return null;
				}
				// A single string value is wrapped into a one-element array, so both storage forms
				// read the same way.
				if (value is string) {
					// Upgrade to multi-string.
					return new string[] {(string)value};
				}
				if (value is string[]) {
					return (string[])value;
				}
				// Any other type, such as an integer, is traced and then treated as absent.
				Trace.WriteLine("Unexpected registry type '"
					+ value.GetType().Name
					+ "' for '"
					+ key.Name
					+ "'.");
				return null;
			} finally {
				if (key != null) key.Close();
			}
		}
	}
}
