/*
 * Exposes the product version and install directory, each read again on every access from the same
 * registry key through FindHKMU, which checks the current user first.
 */
using Microsoft.Win32;

namespace AlneRio.Services.Registry {
	class AlneRioRegistry {
		public static string ProductVersion {
			get { return findProductVersion(); }
		}

		public static string InstallDir {
			get { return findInstallDir(); }
		}

		private static string findProductVersion() {
			return (string)RegistryUtilities.FindHKMU(
				@"Software\TortaTec\AlneRio.NET", "ProductVersion");
		}

		private static string findInstallDir() {
			return (string)RegistryUtilities.FindHKMU(
				@"Software\TortaTec\AlneRio.NET", "InstallDir");
		}
	}
}
