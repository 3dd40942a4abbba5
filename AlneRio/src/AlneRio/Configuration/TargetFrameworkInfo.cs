/*
 * Parses an assembly clause of the form "name, Version=min-max" into an AssemblyName that carries
 * the name and the lower version, plus a separate upper version, and formats it back into the same
 * shape. The constructor does all the parsing once, and both properties then only read the result.
 */
using System.Reflection;

namespace AlneRio.Configuration {
	public class TargetFrameworkInfo {
		private AssemblyName assemblyName;
		private System.Version maxVersion;

		public TargetFrameworkInfo(string assemblyName) {
			parseAssemblyName(assemblyName);
		}

		public AssemblyName AssemblyName {
			get { return assemblyName; }
		}

		public System.Version MaxVersion {
			get { return maxVersion; }
		}

		void parseAssemblyName(string name) {
			assemblyName = new AssemblyName();
			int offset = name.IndexOf(',');
			if (offset != -1) {
				assemblyName.Name = name.Substring(0, offset);
				var version = findProperty(name, "Version");
				if (version != null) {
					// Example: "nunit.framework, Version=2.2.0-2.2.9" gives Version 2.2.0 and
					// MaxVersion 2.2.9, while "Version=2.5" leaves MaxVersion null; malformed text
					// makes System.Version throw.
					var versions = version.Split('-');
					if (versions.Length > 0) {
						assemblyName.Version = new System.Version(versions[0]);
					}
					if (versions.Length > 1) {
						maxVersion = new System.Version(versions[1]);
					}
				}
			} else {
				assemblyName.Name = name;
			}
		}

		private static string findProperty(string name, string key) {
			var property = key + '=';
			var index = name.IndexOf(property);
			if (index == -1) return null;
			var from = index + property.Length;
			var to = name.IndexOf(',', from);
			if (to == -1) to = name.Length;
			return name.Substring(from, to - from);
		}

		public override string ToString() {
			string text = assemblyName.Name;
			if(assemblyName.Version != null) {
				text += ", Version=" + assemblyName.Version;
				if(maxVersion != null) {
					text += "-" + maxVersion;
				}
			}
			return text;
		}
	}
}
