/*
 * Builds the projects that hold a set of test targets through the Visual Studio automation model.
 * BuildTestTargets reduces the targets to sorted unique project names, takes the active solution
 * configuration and hands both to an ISolutionBuilder. When global properties are given, that
 * builder comes from MSBuildSolutionBuilderUtilities.Create, wired to the Build output pane and
 * the task list. Otherwise it is a lazily created VisualStudioSolutionBuilder. The DTE comes from
 * the site, so Site must be set before any build.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using EnvDTE;
using TortaTec.EnvDte;
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;

namespace AlneRio.Services.Build
{
	public class SolutionBuilderService : Component
	{
		DTE dte;
		VisualStudioSolutionBuilder cachedVisualStudioSolutionBuilder;
		/// <summary>
		/// True only while BuildTestTargets runs; the finally block clears it even on an exception
		/// or on the early return for null targets.
		/// </summary>
		bool isBuilding = false;

		public override ISite Site
		{
			get { return base.Site; }
			set
			{
				base.Site = value;
				if( value != null )
					dte = (DTE)GetService( typeof( DTE ) );
			}
		}

		VisualStudioSolutionBuilder VisualStudioSolutionBuilder
		{
			get
			{
				// Created once on first use and reused for every later build without properties.
				if( cachedVisualStudioSolutionBuilder == null )
					cachedVisualStudioSolutionBuilder = new VisualStudioSolutionBuilder( dte );
				return cachedVisualStudioSolutionBuilder;
			}
		}

		public bool BuildTestTargets( TestTarget[] testTargets, IDictionary buildGlobalProperties, IDictionary targetPaths )
		{
			try
			{
				isBuilding = true;
				if( testTargets == null ) return true;

				string[] projectItemNames = toProjectItemNames( testTargets );
				string solutionConfiguration = dte.Solution.SolutionBuild.ActiveConfiguration.Name;
				return buildProjects( projectItemNames, solutionConfiguration, buildGlobalProperties, targetPaths );
			}
			finally
			{
				isBuilding = false;
			}
		}

		public bool IsBuilding
		{
			get { return isBuilding; }
		}

		static string[] toProjectItemNames( TestTarget[] testTargets )
		{
			IDictionary hash = new Hashtable();
			foreach( TestTarget testTarget in testTargets )
			{
				// Targets for which FindUrl returns a value are skipped.
				if( testTarget.FindUrl() != null )
					continue;
				Project project = testTarget.GetParentProject();
				string projectItemName = ProjectUtils.ToProjectItemName( project );
				// Keyed by name, so three targets in projects B, A and B yield {"A", "B"} after
				// the sort.
				hash[ projectItemName ] = project;
			}
			ArrayList list = new ArrayList( hash.Keys );
			list.Sort();
			return (string[])list.ToArray( typeof( string ) );
		}

		bool buildProjects( string[] projectItemNames, string solutionConfiguration, IDictionary properties, IDictionary targetPaths )
		{
			ISolutionBuilder builder;
			if( properties != null )
				builder = MSBuildSolutionBuilderUtilities.Create( dte, OutputWindowPane, TaskItems );
			else
				builder = this.VisualStudioSolutionBuilder;
			return builder.BuildProjects( projectItemNames, solutionConfiguration, properties, targetPaths );
		}

		OutputWindowPane OutputWindowPane
		{
			get
			{
				const string guidWindowKindOutput = "{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}";
				const string PANE_NAME = "Build";
				Window window = dte.Windows.Item( guidWindowKindOutput );
				OutputWindow outputWindow = (OutputWindow)window.Object;
				try
				{
					// Item throws when no pane of that name exists, so the catch adds the Build
					// pane on first use.
					return outputWindow.OutputWindowPanes.Item( PANE_NAME );
				}
				catch
				{
					return outputWindow.OutputWindowPanes.Add( PANE_NAME );
				}
			}
		}

		TaskItems TaskItems
		{
			get
			{
				const string guidTaskList     = "{4A9B7E51-AA16-11D0-A8C5-00A0C921A4D2}";
				Window window = dte.Windows.Item( guidTaskList );
				TaskList taskList = (TaskList)window.Object;
				return taskList.TaskItems;
			}
		}
	}
}
