/*
 * Stores the add-in's option values under a per-user registry key. Each public property reads or
 * writes one named value in a General or Reflector subkey of the root given to the constructor.
 * Typed getValue/setValue overloads do the registry work: booleans are kept as 1/0 integers,
 * strings as plain values and lists as multi-string values. Nothing is cached, so each get opens
 * the key anew and each set creates the subkey if needed. Reset deletes the whole tree, after
 * which getters return their defaults.
 */
using System;
using System.IO;
using System.Collections;
using Microsoft.Win32;


namespace AlneRio.Options {
	/// <summary>
	/// AutoDual together with ComVisible exposes the class and its properties to COM callers
	/// through a dual interface.
	/// </summary>
	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
	[System.Runtime.InteropServices.ComVisible(true)]
	public class OptionPageProperties
	{
		public const string OptionsRegistryRoot = "Software\\TortaTec\\AlneRio.NET\\Options";

		private const string CATEGORY_GENERAL = "General";
		private const string CATEGORY_REFLECTOR = "Reflector";

		/// <summary>
		/// Registry path under HKEY_CURRENT_USER used by all reads, writes and Reset; it comes from
		/// the constructor, not from the OptionsRegistryRoot constant.
		/// </summary>
		private readonly string optionsRegistryRoot;

		public OptionPageProperties(string optionsRegistryRoot) {
			this.optionsRegistryRoot = optionsRegistryRoot;
		}
		
		public void Reset() {
			// The existence check keeps DeleteSubKeyTree, which throws on a missing key, from
			// being called when nothing was ever saved.
			if (subKeyExists(Registry.CurrentUser, optionsRegistryRoot))
				Registry.CurrentUser.DeleteSubKeyTree(optionsRegistryRoot);
		}

		/// <summary>
		/// Opens the subkey read-only just to test for it, disposing the handle at once.
		/// </summary>
		private static bool subKeyExists(RegistryKey key, string subKeyName) { 
			using (RegistryKey childKey = key.OpenSubKey(subKeyName)) {
				return childKey != null;
			}
		}

		#region Public Properties

		public string Categories {
			get { return getValue(CATEGORY_GENERAL, "Categories"); }
			set { setValue(CATEGORY_GENERAL, "Categories", value); }
		}

		public string CategoriesFilter {
			get { return getValue(CATEGORY_GENERAL, "CategoriesFilter"); }
			set { setValue(CATEGORY_GENERAL, "CategoriesFilter", value); }
		}

		public bool CacheProcess {
			get { return getValue(CATEGORY_GENERAL, "CacheProcess", true); }
			set { setValue(CATEGORY_GENERAL, "CacheProcess", value); }
		}

		public bool ActivateOutputWindow {
			get { return getValue(CATEGORY_GENERAL, "ActivateOutputWindow", true); }
			set { setValue(CATEGORY_GENERAL, "ActivateOutputWindow", value); }
		}

		public bool HideOutput {
			get { return getValue(CATEGORY_GENERAL, "HideOutput", true); }
			set { setValue(CATEGORY_GENERAL, "HideOutput", value); }
		}

		public bool AnyCPU32Bit {
			get { return getValue(CATEGORY_GENERAL, "AnyCPU32Bit", true); }
			set { setValue(CATEGORY_GENERAL, "AnyCPU32Bit", value); }
		}

		public string ReflectorApplication {
			get { return getStringValue(CATEGORY_REFLECTOR, "Application7", null); }
			set { setValue(CATEGORY_REFLECTOR, "Application7", value); }
		}

		public string[] CoverAssemblies {
			get  {
				// A stored entry may hold several names joined by semicolons; e.g. {"a.dll;
				// b.dll", " ;c.dll"} comes back as {"a.dll", "b.dll", "c.dll"} after splitting,
				// trimming and dropping blanks. A missing value gives null, not an empty array.
				string[] list = getValue(CATEGORY_GENERAL, "CoverAssemblies", (string[])null);
				if (list == null)
					return null;

				ArrayList filtered = new ArrayList();
				foreach (string entry in list) {
					string[] split = entry.Split(";".ToCharArray());
					foreach (string part in split) {
						string filter = part.Trim();
						if (filter == "") {
							continue;
						}
						filtered.Add(filter);
					}
				}
				return (string[]) filtered.ToArray(typeof(string));
			}
			
			set { setValue(CATEGORY_GENERAL, "CoverAssemblies", value); }
		}
		
		#endregion

		private void setValue(string category, string name, bool value) {
			string keyName = Path.Combine(optionsRegistryRoot, category);
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyName)) {
				// Written as the integer 1 or 0; the reader treats any nonzero integer as true.
				int intValue = value ? 1 : 0;
				key.SetValue(name, intValue);
			}
		}

		private bool getValue(string category, string name, bool deflt) {
			string keyName = Path.Combine(optionsRegistryRoot, category);
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyName, false)) {
				if (key == null)
					return deflt;
				object value = key.GetValue(name);
				// A missing value, or one of another registry type such as the string "1", yields
				// the default, which every boolean property passes as true.
				if (value == null || !(value is int))
					return deflt;
				int intValue = (int) value;
				return intValue == 0 ? false : true;
			}
		}

		private string getStringValue(string category, string name, string defaultValue) {
			string keyName = Path.Combine(optionsRegistryRoot, category);
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyName, false)) {
				if (key == null)
					return defaultValue;
				// GetValue returns the default when the value is absent; a value of a non-string
				// type makes the cast throw.
				return (string) key.GetValue(name, defaultValue);
			}
		}

		private void setValue(string category, string name, string value) {
			string keyName = Path.Combine(optionsRegistryRoot, category);
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyName)) {
				// Null deletes the value instead of storing it; the false argument keeps
				// DeleteValue from throwing when it is already absent.
				if (value != null)
					key.SetValue(name, value);
				else
					key.DeleteValue(name, false);
			}
		}

		private string getValue(string category, string name) {
			string keyName = Path.Combine(optionsRegistryRoot, category);
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyName, false)) {
				if (key == null)
					return null;
				return (string) key.GetValue(name);
			}
		}

		private void setValue(string category, string name, string[] values) {
			string keyName = Path.Combine(optionsRegistryRoot, category);
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyName)) {
				if (values != null)
					key.SetValue(name, values);
				else
					key.DeleteValue(name, false);
			}
		}

		private string[] getValue(string category, string name, string[] deflt) {
			string keyName = Path.Combine(optionsRegistryRoot, category);
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyName, false)) {
				if (key == null)
					return null;
				// A plain string value becomes a one-element array; any other type is traced and
				// treated as absent.
				object value = key.GetValue(name, deflt);
				if (value == null)
					return null;
				if (value is string)
					return new string[] { (string) value };
				if (value is string[])
					return (string[]) value;
				System.Diagnostics.Trace.WriteLine("Unexpected registry type '" + value.GetType().Name + "' for '" + key.Name + "'.");
				return null;
			}
		}
	}
}
