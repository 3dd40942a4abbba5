/*
 * Reports unavailable unless the registry has an InstallDir value under its key; if it does, the
 * base class decides.
 */
using Microsoft.Win32;

namespace AlneRio.TestRunner {
	public class TypeMockTestRunner : ClientTestRunner {

		public override bool Available {
			get {
				string installDir = RegistryUtilities.FindHKMU(@"SOFTWARE\TypeMock\TypeMock.NET", "InstallDir");
				if (installDir == null) return false;
				return base.Available;
			}
		}
	}
}
