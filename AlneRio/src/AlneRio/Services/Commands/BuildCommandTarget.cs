/*
 * Handles the IDE build command by saving open documents and then starting a build without waiting
 * for it. The DTE comes from the site when it is assigned, so the component must be sited before
 * Exec or Build is called. Building first raises the standard Build command; only when that
 * command is unavailable does it fall back to a full solution build. The result is true only when
 * the build has finished and LastBuildInfo is zero.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Threading;
using EnvDTE;
using Thread = System.Threading.Thread;
using System.Security.Permissions;

namespace AlneRio.Services.Commands
{
	public class BuildCommandTarget : Component, IDTCommandTarget
	{
		DTE dte;

		public override ISite Site
		{
			get
			{
				return base.Site;
			}
			set 
			{
				base.Site = value;
				// Clearing the site leaves the previously cached DTE in place.
				if( this.Site != null )
					this.dte = (DTE)GetService( typeof( DTE ) );
			}
		}

		public void Exec( string CmdName, vsCommandExecOption ExecuteOption, ref object VariantIn, ref object VariantOut, ref bool handled )
		{
			DocumentUtilities.SaveDocuments( this.dte );
			TestTargetService testTargetService = (TestTargetService)GetService( typeof( TestTargetService ) );
			// Without waiting, the build is usually still in progress when checked, so the result
			// is typically false; Exec ignores it.
			this.Build( false );
			handled = true;
		}

		/// <summary>
		/// Called when visual studio needs to determine the status of the build 
		/// command target.
		/// </summary>
		public void QueryStatus( string CmdName, vsCommandStatusTextWanted NeededText, ref vsCommandStatus StatusOption, ref object CommandText )
		{
			// The command is always reported as supported and enabled.
			StatusOption = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
		}

		public bool Build( bool waitForBuild )
		{
			return build( waitForBuild );
		}

		/// <summary>
		/// Wait for build to end or not.
		/// </summary>
		bool build( bool waitForBuild )
		{
			SolutionBuild solutionBuild = dte.Solution.SolutionBuild;

			// A full solution build runs only when the Build command is unavailable.
			bool doFullBuild = !buildCommand( waitForBuild );

			if( doFullBuild )
			{
				Trace.WriteLine( "Doing full solution build." );
				solutionBuild.Build( waitForBuild );
			}

			// Only a finished build with LastBuildInfo zero counts as success.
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

		bool buildCommand( bool waitForBuild )
		{
			Command command = dte.Commands.Item( guidVSStd97CmdID, (int) cmdidBuild );
			if( !command.IsAvailable )
				return false;
			object customIn  = null;
			object customOut = null;
			dte.Commands.Raise( command.Guid, command.ID, ref customIn, ref customOut );
			SolutionBuild solutionBuild = dte.Solution.SolutionBuild;
			// Blocks the calling thread, polling every 100 ms, until the build state is no longer
			// in progress.
			if( waitForBuild )
				while( solutionBuild.BuildState == vsBuildState.vsBuildStateInProgress )
					Thread.Sleep( 100 );
			return true;
		}

		// Taken from vsshlids.h for the VSStd97CmdID command
		private const int cmdidBuild = 892;
		private const string guidVSStd97CmdID = "{5EFC7975-14BC-11CF-9B2B-00AA00573819}";
	}
}
