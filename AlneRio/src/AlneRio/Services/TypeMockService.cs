using System;
using EnvDTE;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;

using VSLangProj;

namespace AlneRio.Services
{
	/// <summary>
	/// Responsible for TypeMock integration.
	/// 
	/// Dynamically enables or disables TypeMock profiler
	/// for those projects that do or do not reference at
	/// least one assembly from TypeMock's GAC respectively.
	/// </summary>
	public class TypeMockService : Component
	{
		public enum References
		{
			Unknown,
			No,
			Yes,
			/// <summary>The profiler of another tool runs the tests (NCover): TypeMock is linked to it by TMockRunner.</summary>
			Automatic
		};

		/// <summary>
		/// As <see cref="DynamicallyDisable(StringDictionary, Project, IWarningListener)"/>, for a run that knows only
		/// the tested assembly: the profiler is on if the assembly references a TypeMock assembly, off otherwise.
		/// </summary>
		public void DynamicallyDisable(StringDictionary environmentVariables, string assemblyPath)
		{
			if (TypeMockUtilities.Find(new TextWriterWarningListener(Console.Error)) == null)
				return;

			bool references = false;
			foreach (System.Reflection.AssemblyName name in System.Reflection.Assembly.ReflectionOnlyLoadFrom(assemblyPath).GetReferencedAssemblies())
				if (name.Name.Split('.')[0].ToLower() == "typemock")
					references = true;
			TypeMockUtilities.EnableProfiler(environmentVariables, references);
		}

		public void DynamicallyDisable(StringDictionary environmentVariables, Project project, IWarningListener warningListener)
		{
			TypeMockUtilities typeMock = TypeMockUtilities.Find(warningListener);
			if (typeMock == null)
				return;

			switch (ReferencesTypeMock(project))
			{
				case TypeMockService.References.No:
					TypeMockUtilities.EnableProfiler(environmentVariables, false);
					break;
				case TypeMockService.References.Yes:
					TypeMockUtilities.EnableProfiler(environmentVariables, true);
					break;
				case TypeMockService.References.Unknown:
					break;
			}
		}
		
		public References ReferencesTypeMock(Project project)
		{
			VSProject vsProject = project.Object as VSProject;
			if (vsProject == null)
			{
				System.Diagnostics.Trace.WriteLine(project.Name + " doesn't have Object of type VSProject.");
				return TypeMockService.References.Unknown;
			}
			foreach (Reference reference in vsProject.References)
				if (isTypemockAssembly(reference))
					return TypeMockService.References.Yes;
			return TypeMockService.References.No;
		}

		private static bool isTypemockAssembly(Reference reference)
		{
			string name = reference.Name;
			if (name != null)
			{
				string namePart = name.Split('.')[0];
				if (namePart.ToLower() == "typemock")
					return true;
			}
			string path = reference.Path;
			if (path != null)
			{
				string tmockFile = path + ".tmock";
				if (File.Exists(tmockFile))
					return true;
			}
			return false;
		}
	}
}
