using System;
using EnvDTE;

namespace AlneRio.Services
{
	public class FrameworkVersionUtilities
	{
		public const string Version2 = "v2.0.50727";
		public const string Version4 = "v4.0.30319";

		public static string GetFrameworkVersion(Project project, string runtimeVersion, IWarningListener warningListener)
		{
			Version version = new Version(project.DTE.Version);

			if (version < new Version(10, 0))
			{
				// VS 2008 and lower don't support multi-targeting
				return runtimeVersion;
			}

			Property prop = tryItem(project.Properties, "TargetFrameworkMoniker");

			if (prop == null)
			{
				warningListener.WriteLine("Couldn't find '" + "TargetFrameworkMoniker" + "' property.");
				return runtimeVersion;
			}

			string targetFrameworkMoniker = (string)prop.Value;
			TargetFrameworkMoniker tfm = new TargetFrameworkMoniker(targetFrameworkMoniker);

			if (tfm.Version == null)
			{
				warningListener.WriteLine("Couldn't find 'Version' in TargetFrameworkMoniker: " + targetFrameworkMoniker);
				return runtimeVersion;
			}

			if (runtimeVersion.StartsWith(tfm.Version + "."))
			{
				// Runtime version matches version in target framework moniker
				// The property above is sometimes wrong, so we look at the runtime version to confirm	
				return runtimeVersion;
			}

			// Mapping of target framework moniker to .NET framework version
			// Source: http://msdn.microsoft.com/en-us/library/ee532333.aspx
			switch (tfm.Version)
			{
				case "v2.0":
				case "v3.0":
				case "v3.5":
					return Version2;
				case "v4.0":
				case "v4.5":
					return Version4;
				default:
					warningListener.WriteLine("Unknown .NET Framework Version: " + tfm.Version);
					return runtimeVersion;
			}
		}

		// This method will return null if property not found
		private static Property tryItem(Properties properties, string name)
		{
			try
			{
				return properties.Item(name);
			}
			catch
			{
				return null;
			}
		}

		private class TargetFrameworkMoniker
		{
			private string version;
			private string profile;

			public TargetFrameworkMoniker(string moniker)
			{
				string[] parts = moniker.Split(',');

				foreach (string part in parts)
				{
					string[] pair = part.Split('=');

					if (pair.Length != 2)
					{
						continue;
					}

					string key = pair[0];
					string val = pair[1];

					switch (key)
					{
						case "Version":
							this.version = val;
							break;
						case "Profile":
							this.profile = val;
							break;
					}
				}
			}

			public string Version
			{
				get { return this.version; }
			}

			public string Profile
			{
				get { return this.profile; }
			}
		}
	}
}
