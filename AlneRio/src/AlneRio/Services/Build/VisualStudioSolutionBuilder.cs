/*
 * Builds selected projects inside the Visual Studio IDE rather than with an external build tool.
 * BuildProjects first drops projects that need no build, then picks one of three paths. With
 * nothing left, it reports success. With a single project whose document is being edited, it
 * builds directly. Otherwise it selects the projects in Solution Explorer and builds that
 * selection. Every build path goes through build, which raises the IDE's Build command and falls
 * back to a full solution build when that command is unavailable.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using EnvDTE;
using TortaTec.EnvDte;
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using Solution = EnvDTE.Solution;
using Thread = System.Threading.Thread;
using System.Security.Permissions;

namespace AlneRio.Services.Build
{
	/// <summary>
	/// Selects the specified projects and builds them using Visual Studio IDE.
	/// </summary>
	public class VisualStudioSolutionBuilder : ISolutionBuilder
	{
		/// <summary>
		/// The DTE, the Solution Explorer window and its hierarchy are captured once in the
		/// constructor and shared by every later call.
		/// </summary>
		DTE dte;
		Window window;
		UIHierarchy hierarchy;

		public VisualStudioSolutionBuilder( DTE dte )
		{
			this.dte = dte;
			// Looks up the window by the kind in guidWindowKindSolutionExplorer; its Object is
			// cast to the UIHierarchy used to find and select project items.
			window = dte.Windows.Item( guidWindowKindSolutionExplorer );
			hierarchy = (UIHierarchy)window.Object;
		}

		public bool BuildProjects( string[] projectItemNames, string solutionConfiguration, IDictionary properties, IDictionary targetPaths )
		{
			// we need to remove the projects that are newer than assemblies
			// otherwise the IDE doesn't notice to look for new assemblies.
			projectItemNames = findProjectItemNamesToBuild( projectItemNames );

			// Only the selection path fills targetPaths, so the empty and editing paths return
			// with it unchanged.
			if( projectItemNames.Length == 0 )
				return true;
			else if( isEditingProject( projectItemNames ) )
				return build( true );
			else
				return buildProjectsUsingSolutionExplorer( projectItemNames, targetPaths );
		}

		/// <summary>
		/// Returns the names that need a build, in input order.
		/// </summary>
		string[] findProjectItemNamesToBuild( string[] projectItemNames )
		{
			ProjectUtilities utility = null;
			// On DTE versions below 8.0 the utility stays null and every name is kept; for
			// example, Version "7.1" is less than 8.0.
			if( new Version( dte.Version ) >= new Version( 8, 0 ) )
				utility = new ProjectUtilities( dte );

			ArrayList projectItemNamesToBuild = new ArrayList();
			foreach( string projectItemName in projectItemNames )
			{
				try
				{
					UIHierarchyItem item;
					Project project = getProject( projectItemName, out item );

					// Only names whose project is found and reports a required build are kept.
					if( utility == null || utility.IsBuildRequired( project ) )
						projectItemNamesToBuild.Add( projectItemName );
					else
						Trace.WriteLine( projectItemName + " doesn't need building" );
				}
				catch( Exception ex )
				{
					// A name whose lookup or check throws is traced and dropped, not rethrown.
					Trace.WriteLine( ex );
				}
			}
			return (string[])projectItemNamesToBuild.ToArray( typeof( string ) );
		}

		/// <summary>
		/// True only when the active window is a document, exactly one name is given, and that name
		/// resolves to the project the IDE reports as selected.
		/// </summary>
		bool isEditingProject( string[] projectItemNames )
		{
			vsWindowType windowType = dte.ActiveWindow.Type;
			if( windowType != vsWindowType.vsWindowTypeDocument )
				return false;

			if( projectItemNames.Length != 1 )
				return false;
			string projectItemName = projectItemNames[ 0 ];

			UIHierarchyItem item;
			Project project = getProject( projectItemName, out item );

			Project selectedProject = ProjectUtils.SelectedProject( dte );
			if( selectedProject == null )
				return false;

			return project == selectedProject;
		}

		bool buildProjectsUsingSolutionExplorer( string[] projectItemNames, IDictionary targetPaths )
		{
			// Disposing restore puts back the user's previous Solution Explorer selection after
			// the build.
			using( UIHierarchyUtilities.RestoreSelectedItems restore = new UIHierarchyUtilities.RestoreSelectedItems( hierarchy ) )
			{
				string solutionName = (string)dte.Solution.Properties.Item( "Name" ).Value;

				bool first = true;
				// Select the test assemblies
				foreach( string projectItemName in projectItemNames )
				{
					UIHierarchyItem item;
					Project project = this.getProject( projectItemName, out item );

					string assemblyPath = ProjectUtils.GetAssemblyPath( project );
					// Records each project's assembly path under the project name, so duplicate
					// names overwrite earlier entries.
					targetPaths[ project.Name ] = ( assemblyPath );

					if( first )
					{
						// The first item replaces the current selection and later items are
						// toggled into it, leaving exactly these projects selected.
						item.Select( vsUISelectionType.vsUISelectionTypeSelect );
						first = false;
					}
					else
						item.Select( vsUISelectionType.vsUISelectionTypeToggle );
				}

				// Solution Explorer is activated before building so the Build command applies to
				// the items just selected.
				window.Activate();
				bool result = build( true );

				// If the build moved focus to another window, restore is told to reactivate that
				// window instead of Solution Explorer.
				if( dte.ActiveWindow != window )
					restore.ActiveWindow = dte.ActiveWindow;

				return result;
			}
		}

		Project getProject( string projectItemName, out UIHierarchyItem item )
		{
			item = UIHierarchyUtilities.GetProjectItem( hierarchy, projectItemName );
			return getProject( item );
		}

		/// <summary>
		/// Accepts an item whose Object is a Project, or a ProjectItem with a SubProject; a
		/// ProjectItem without one throws.
		/// </summary>
		static Project getProject( UIHierarchyItem item )
		{
			if( item.Object is Project )
				return (Project)item.Object;
			ProjectItem projectItem = (ProjectItem)item.Object;
			Project project = projectItem.SubProject;
			if( project != null )
				return project;
			throw new Exception( "Couldn't find 'SubProject' in project item '" + projectItem.Name + "'" );
		}

		/// <summary>
		/// Wait for build to end or not.
		/// </summary>
		bool build( bool waitForBuild )
		{
			// The result is true only when the build state is done and LastBuildInfo is zero; an
			// unfinished or unstarted build reports false.
			SolutionBuild solutionBuild = dte.Solution.SolutionBuild;

			bool doFullBuild = !buildCommand( waitForBuild );

			if( doFullBuild )
			{
				Trace.WriteLine( "Doing full solution build." );
				solutionBuild.Build( waitForBuild );
			}

			switch( solutionBuild.BuildState )
			{
				case vsBuildState.vsBuildStateDone:
					return solutionBuild.LastBuildInfo == 0;
				case vsBuildState.vsBuildStateInProgress:
					return false;
				case vsBuildState.vsBuildStateNotStarted:
					return false;
				default:
					return false;
			}
		}

		/// <summary>
		/// Returns false without building when the command is unavailable; once raised, it returns
		/// true regardless of the build outcome.
		/// </summary>
		bool buildCommand( bool waitForBuild )
		{
			Command command = dte.Commands.Item( guidVSStd97CmdID, (int)cmdidBuild );
			if( !command.IsAvailable )
				return false;
			object customIn  = null;
			object customOut = null;
			dte.Commands.Raise( command.Guid, command.ID, ref customIn, ref customOut );
			SolutionBuild solutionBuild = dte.Solution.SolutionBuild;
			// When waiting, polls every 100 ms until the build leaves the in-progress state.
			if( waitForBuild )
				while( solutionBuild.BuildState == vsBuildState.vsBuildStateInProgress )
					Thread.Sleep( 100 );
			return true;
		}
      
		/// <summary>
		/// The constant names the Solution Explorer window kind that the constructor looks up.
		/// </summary>
		const string guidWindowKindSolutionExplorer = "{3AE79031-E1BC-11D0-8F78-00A0C9110057}";
		// Taken from vsshlids.h for the VSStd97CmdID command
		private const int cmdidBuild = 892;
		private const string guidVSStd97CmdID = "{5EFC7975-14BC-11CF-9B2B-00AA00573819}";
	}
}
