using System;
using System.IO;
using System.Reflection;
using AlneRio.Configuration;

namespace AlneRio.TestRunner {
	/// <summary>
	/// Tells whether a registered test runner can run the tests of an assembly: whether the assembly
	/// goes with the runner's target framework (an assembly "name, Version=min-max"), found beside it
	/// (TargetResolution.Directory), among its references (TargetResolution.Reference) or either way
	/// (TargetResolution.Hybrid).
	/// </summary>
	public class CandidateContext {
		private readonly string assemblyPath;
		private AssemblyName[] references;

		public CandidateContext(string assemblyPath) {
			this.assemblyPath = assemblyPath;
		}

		public bool IsCandidateTestRunner(TestRunnerInfo testRunnerInfo) {
			TargetFrameworkInfo targetFramework = testRunnerInfo.TargetFramework;
			if (targetFramework == null) return true; /* supports all frameworks */

			TargetResolution resolution = testRunnerInfo.TargetResolution;
			if ((resolution & TargetResolution.Directory) != 0 && isInDirectory(targetFramework))
				return true;
			if ((resolution & TargetResolution.Reference) != 0 && isReferenced(targetFramework))
				return true;
			return false;
		}

		bool isInDirectory(TargetFrameworkInfo targetFramework) {
			string directory = Path.GetDirectoryName(Path.GetFullPath(assemblyPath));
			string file = Path.Combine(directory, targetFramework.AssemblyName.Name + ".dll");
			if (!File.Exists(file)) return false;

			AssemblyName name;
			try {
				name = AssemblyName.GetAssemblyName(file);
			} catch (BadImageFormatException) {
				return false;
			}
			return isMatch(targetFramework, name);
		}

		bool isReferenced(TargetFrameworkInfo targetFramework) {
			if (references == null)
				references = ReferenceReader.GetReferences(assemblyPath);

			foreach (AssemblyName reference in references) {
				if (isMatch(targetFramework, reference)) return true;
			}
			return false;
		}

		static bool isMatch(TargetFrameworkInfo targetFramework, AssemblyName name) {
			if (string.Compare(name.Name, targetFramework.AssemblyName.Name, StringComparison.OrdinalIgnoreCase) != 0)
				return false;

			Version minVersion = targetFramework.AssemblyName.Version;
			Version maxVersion = targetFramework.MaxVersion;
			if (minVersion == null || name.Version == null) return true;
			if (name.Version < minVersion) return false;
			if (maxVersion != null && name.Version > maxVersion) return false;
			return true;
		}

		/// <summary>
		/// Reads the references of an assembly in a passing AppDomain, so the add-in neither loads
		/// the assembly nor locks its file.
		/// </summary>
		private class ReferenceReader : MarshalByRefObject {
			public static AssemblyName[] GetReferences(string assemblyPath) {
				AppDomainSetup setup = new AppDomainSetup();
				setup.ApplicationBase = Path.GetDirectoryName(typeof(ReferenceReader).Assembly.Location);
				AppDomain domain = AppDomain.CreateDomain("CandidateContext", null, setup);
				try {
					ReferenceReader reader = (ReferenceReader)domain.CreateInstanceAndUnwrap(
						typeof(ReferenceReader).Assembly.FullName, typeof(ReferenceReader).FullName);
					return reader.ReadReferences(Path.GetFullPath(assemblyPath));
				} finally {
					AppDomain.Unload(domain);
				}
			}

			public AssemblyName[] ReadReferences(string assemblyPath) {
				Assembly assembly = Assembly.ReflectionOnlyLoad(File.ReadAllBytes(assemblyPath));
				return assembly.GetReferencedAssemblies();
			}
		}
	}
}
