using System;
using System.IO;
using System.Collections;
using Microsoft.Win32;
using System.Reflection;

namespace AlneRio.AdHoc
{
	/// <summary>
	/// Utilities for known frameworks.
	/// </summary>
	public class KnownFrameworkUtilities
	{
		/// <summary>
		/// The key in the User or LocalMachine Software subkeys that contains known
		/// framework settings.
		/// </summary>
		public const string KnownFrameworksKey = @"TortaTec\AlneRio.NET\KnownFrameworks";

		/// <summary>
		/// Returns the known framework for the given <see cref="MemberInfo" />, or
		/// null if the <see cref="MemberInfo" /> doesn't reference a known framework.
		/// </summary>
		/// <param name="member">The <see cref="MemberInfo" /> to check.</param>
		public static KnownFramework FindKnownFramework(MemberInfo member)
		{
			KnownFramework[] knownFrameworks = GetKnownFrameworks(KnownFrameworksKey);
			return FindKnownFramework(member, knownFrameworks);
		}

		/// <summary>
		/// Returns the known framework for the given <see cref="MemberInfo" />, or
		/// null if the <see cref="MemberInfo" /> doesn't reference a known framework.
		/// </summary>
		/// <param name="member">The <see cref="MemberInfo" /> to check.</param>
		/// <param name="knownFrameworks">The known frameworks.</param>
		public static KnownFramework FindKnownFramework(MemberInfo member, KnownFramework[] knownFrameworks)
		{
			object[] attributes = member.GetCustomAttributes(false);

			foreach (object attribute in attributes)
			{
				string knownAssemblyName = attribute.GetType().Assembly.GetName().Name;
				foreach (KnownFramework framework in knownFrameworks)
					if (framework.AssemblyName == knownAssemblyName)
						return framework;
			}
			return null;
		}

		/// <summary>
		/// Returns the known frameworks referenced in the given registry key.
		/// </summary>
		/// <param name="knownFrameworksKey">The registry key path.</param>
		public static KnownFramework[] GetKnownFrameworks(string knownFrameworksKey)
		{
			ArrayList frameworks = new ArrayList();
			using (RegistryKey subkey = openSoftwareSubkey(knownFrameworksKey))
			{
				if (subkey == null) return new KnownFramework[0];

				foreach (string name in subkey.GetSubKeyNames())
				{
					RegistryKey nameKey = subkey.OpenSubKey(name);
					try
					{
						KnownFramework framework = KnownFramework.Load(nameKey);
						frameworks.Add(framework);
					}
					finally
					{
						if (nameKey != null) nameKey.Dispose();
					}
				}
			}
			return (KnownFramework[]) frameworks.ToArray(typeof(KnownFramework));
		}

		/// <summary>
		/// Opens the HKEY_CURRENT_USER\Software\subkeyName subkey or
		/// the HKEY_LOCAL_MACHINE\Software\subkeyName subkey.
		/// </summary>
		/// <param name="subkeyName">The subkey name under the Software key.</param>
		private static RegistryKey openSoftwareSubkey(string subkeyName)
		{													  
			/*
			 * x64
			 * HKEY_CURRENT_USER\SOFTWARE\subkeyName							
			 * HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\subkeyName	
			 */
			
			// CU
			string subkey = getSoftwareSubkey(false, subkeyName);
			RegistryKey value = Registry.CurrentUser.OpenSubKey(subkey);
			if (value != null) return value;

			// LM
			subkey = getSoftwareSubkey(true, subkeyName);
			return Registry.LocalMachine.OpenSubKey(subkey);
		}

		private static string getSoftwareSubkey(bool hklm, string keyName)
		{
			string value = @"SOFTWARE";
			if (hklm && IntPtr.Size == 8)
				value = Path.Combine(value, "Wow6432Node");
			value = Path.Combine(value, keyName);
			return value;
		}
	}
}
