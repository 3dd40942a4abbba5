using System.Collections;

using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace AlneRio.Services.Build
{
	/// <summary>
	/// Builds projects in the solution.
	/// </summary>
	public interface ISolutionBuilder
	{
		/// <summary>
		/// Builds the projects.
		/// </summary>
		/// <param name="projectNames"></param>
		/// <param name="solutionConfiguration"></param>
		/// <param name="properties">Solution level named properties.</param>
		/// <param name="targetPaths">Output.</param>
		/// <returns>True if the build succeeded.</returns> 
		bool BuildProjects(string[] projectNames, string solutionConfiguration,
			IDictionary properties, IDictionary targetPaths);
	}
}
