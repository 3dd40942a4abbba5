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
				(EnvDTE.Properties)dte.get_Properties("Environment", "ProjectsAndSolution");
			EnvDTE.Property buildVerbosityInfo = properties.Item("MSBuildOutputVerbosity");
			Microsoft.Build.Framework.LoggerVerbosity verbosity =
				(Microsoft.Build.Framework.LoggerVerbosity) buildVerbosityInfo.Value;

			// Determine solution path
			Solution solution = (Solution)dte.Solution;				
			string solutionFileName = ((_Solution) solution).FileName;
			
			IHostFeedback hostFeedback = new HostFeedback(outputWindowPane, taskItems);
			return new MSBuildSolutionBuilder(hostFeedback, verbosity, solutionFileName);
		}
	}
}
