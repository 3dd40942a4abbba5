using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace AlneRio.Tests.Coverage
{
	/// <summary>
	/// Registry values written for a test's duration: on Dispose each key is put back as it was (the values it held
	/// restored, a key that didn't exist deleted), so a machine's own registration of the stand-ins survives.
	/// </summary>
	class RegistryEntries : IDisposable
	{
		readonly List<Action> restore = new List<Action>();

		public RegistryEntries Set(RegistryKey root, string keyName, string valueName, string value)
		{
			using (RegistryKey existing = root.OpenSubKey(keyName))
			{
				if (existing == null)
					restore.Add(() => { try { root.DeleteSubKeyTree(keyName); } catch (ArgumentException) { } });
				else
				{
					object previous = existing.GetValue(valueName);
					restore.Add(() => {
						using (RegistryKey key = root.CreateSubKey(keyName))
							if (previous == null) key.DeleteValue(valueName, false); else key.SetValue(valueName, previous);
					});
				}
			}
			using (RegistryKey key = root.CreateSubKey(keyName))
				if (value == null) key.DeleteValue(valueName, false); else key.SetValue(valueName, value);
			return this;
		}

		public void Dispose()
		{
			for (int i = restore.Count - 1; i >= 0; i--)
				restore[i]();
		}
	}
}
