/*
 * Creates an MSBuildSolutionBuilder for the solution open in the DTE. The MSBuild output verbosity
 * comes from the IDE's Projects and Solution options, and a HostFeedback is wired over the given
 * output pane and task list.
 */
using System;
using EnvDTE;

namespace AlneRio.Services.Build
{
	public class MSBuildSolutionBuilderFactory
	{
		public static ISolutionBuilder Create(
			EnvDTE.DTE dte,
			OutputWindowPane outputWindowPane, 
			TaskItems taskItems)
		{
			// Determine MSBuild verbosity
			EnvDTE.Properties properties =
				dte.get_Properties("Environment", "ProjectsAndSolution");
			EnvDTE.Property buildVerbosityInfo = properties.Item("MSBuildOutputVerbosity");
			// The stored option value is cast directly to LoggerVerbosity.
			Microsoft.Build.Framework.LoggerVerbosity verbosity =
				(Microsoft.Build.Framework.LoggerVerbosity) buildVerbosityInfo.Value;

			// Determine solution path
			Solution solution = dte.Solution;				
			string solutionFileName = solution.FileName;
			
			IHostFeedback hostFeedback = new HostFeedback(outputWindowPane, taskItems);
			return new MSBuildSolutionBuilder(hostFeedback, verbosity, solutionFileName);
		}
	}
}
