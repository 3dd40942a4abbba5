using Microsoft.Win32;

namespace AlneRio.TestRunner {
	public class TypeMockTestRunner : ClientTestRunner {

		public override bool Available {
			get {
				string type = RegistryUtilities.FindHKMU(@"SOFTWARE\TypeMock\TypeMock.NET", "InstallDir");
				if (type == null) return false;
				return base.Available;
			}
		}
	}
}
