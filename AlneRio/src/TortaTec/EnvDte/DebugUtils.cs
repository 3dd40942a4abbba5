/*
 * Points a project's active configuration at a given program, working directory and arguments, and
 * makes that project the solution's startup project. Before each value is overwritten, the old
 * value is saved so that restoreConfiguration can write it back later. DebugProgram builds a
 * DebugProgramCommand and calls its Exec. Build completion is found by polling. Design mode is
 * signalled by a flag that OnEnterDesignMode sets under a lock on the command object, and
 * WaitForDesignMode waits for that flag.
 */
using System;
using System.Threading;
using EnvDTE;
using Thread = System.Threading.Thread;

namespace TortaTec.EnvDte {
  internal partial class DebugUtils {
    private DebugUtils () {
    }

    /// <summary>
    /// Returns only when Exec returns.
    /// </summary>
    public static void DebugProgram (EnvDTE.Project project, string program, string workingDirectory, string arguments) {
      DebugProgramCommand command = new DebugProgramCommand (project, program, workingDirectory, arguments);
      command.Exec ();
    }

    private partial class DebugProgramCommand {
      private const string START_PROGRAM = "StartProgram";
      private const string START_WORKING_DIRECTORY = "StartWorkingDirectory";
      private const string START_ARGUMENTS = "StartArguments";
      private const string START_ACTION = "StartAction";
      private const string USE_VS_HOSTING_PROCESS = "UseVSHostingProcess";
      private const string STARTUP_PROJECT = "StartupProject";
      private const string COMMAND_ARGUMENTS = "CommandArguments";
      private const string COMMAND = "Command";
      private const string WORKING_DIRECTORY = "WorkingDirectory";

      private DTE dte;

      EnvDTE.Project theProject;
      string theProgram;
      string theWorkingDirectory;
      string theArguments;

      EnvDTE.DebuggerEvents theDebuggerEvents;
      _dispDebuggerEvents_OnEnterDesignModeEventHandler theOnEnterDesignModeEventHandler;
      /// <summary>
      /// Maps each property name to the value it had before setupConfiguration overwrote it. It
      /// stays null until setupConfiguration runs, and restoreConfiguration checks for that.
      /// </summary>
      System.Collections.IDictionary theConfigurationProperties;
      string theStartupProject;

      public DebugProgramCommand (EnvDTE.Project project, string program, string workingDirectory, string arguments) {
        dte = project.DTE;

        theProject = project;
        theProgram = program;
        theWorkingDirectory = workingDirectory;
        theArguments = arguments;
      }

      /// <summary>
      /// Polls BuildState every 100 ms with no timeout, so it blocks until the build reports done.
      /// It returns LastBuildInfo cast to int.
      /// </summary>
      int WaitForBuild () {
        SolutionBuild build = dte.Solution.SolutionBuild;
        while (true) {
          if (build.BuildState == vsBuildState.vsBuildStateDone)
            break;
          Thread.Sleep (100);
        }
        return (int) dte.Solution.SolutionBuild.LastBuildInfo;
      }

      /// <summary>
      /// Written and read only while holding the lock on this, which pairs it with the Monitor wait
      /// and pulse calls.
      /// </summary>
      bool inDesignMode;

      /// <summary>
      /// Looping on the flag, not waiting once, returns at once if the event already fired before
      /// the wait began, and it tolerates wakeups that happen before the flag is set.
      /// </summary>
      void WaitForDesignMode () {
        lock (this) {
          while (!inDesignMode) Monitor.Wait (this);
        }
      }

      /// <summary>
      /// The flag is set in the finally block so that a waiter is still released if detaching the
      /// handler throws.
      /// </summary>
      void OnEnterDesignMode (dbgEventReason Reason) {
        try {
          theDebuggerEvents.OnEnterDesignMode -= theOnEnterDesignModeEventHandler;
          theOnEnterDesignModeEventHandler = null;
        } finally {
          lock (this) {
            inDesignMode = true;
            Monitor.PulseAll (this);
          }
        }
      }

      void setupConfiguration () {
        Configuration config = theProject.ConfigurationManager.ActiveConfiguration;

        theConfigurationProperties = new System.Collections.Hashtable ();

        // Disable USE_VS_HOSTING_PROCESS
        try {
          // Only a version string of exactly "8.0" takes this path. The old value is saved only
          // when the project file is not under source control, so otherwise restoring leaves the
          // hosting setting false.
          if (dte.Version == "8.0") {
            bool useVSHostingProcess = (bool) config.Properties.Item(USE_VS_HOSTING_PROCESS).Value;
            if (useVSHostingProcess) {
              if (!dte.SourceControl.IsItemUnderSCC(theProject.FullName))
                theConfigurationProperties[USE_VS_HOSTING_PROCESS] = useVSHostingProcess;
              config.Properties.Item(USE_VS_HOSTING_PROCESS).Value = false;
            }
          }

          // Setup csprj config
          // taken from:
          // http://www.codeproject.com/macro/DebugConsoleApp.asp
          theConfigurationProperties[START_PROGRAM] = config.Properties.Item(START_PROGRAM).Value;
          // Every override follows the same order: read and save the old value, then assign the
          // new one.
          config.Properties.Item(START_PROGRAM).Value = theProgram;

          theConfigurationProperties[START_WORKING_DIRECTORY] = config.Properties.Item(START_WORKING_DIRECTORY).Value;
          config.Properties.Item(START_WORKING_DIRECTORY).Value = theWorkingDirectory;

          theConfigurationProperties[START_ARGUMENTS] = config.Properties.Item(START_ARGUMENTS).Value;
          config.Properties.Item(START_ARGUMENTS).Value = theArguments;

          theConfigurationProperties[START_ACTION] = config.Properties.Item(START_ACTION).Value;
          // Makes the configuration start the external program instead of the project's own
          // output.
          config.Properties.Item(START_ACTION).Value = VSLangProj.prjStartAction.prjStartActionProgram;
        } catch(System.Exception) {
          // Setup webcvsprj config
          theConfigurationProperties[COMMAND] = config.Properties.Item(COMMAND).Value;
          // Any exception in the block above lands here. Entries saved there before the failure
          // stay in the table and are restored as well.
          config.Properties.Item(COMMAND).Value = theProgram;

          theConfigurationProperties[WORKING_DIRECTORY] = config.Properties.Item(WORKING_DIRECTORY).Value;
          config.Properties.Item(WORKING_DIRECTORY).Value = theWorkingDirectory;

          theConfigurationProperties[COMMAND_ARGUMENTS] = config.Properties.Item(COMMAND_ARGUMENTS).Value;
          config.Properties.Item(COMMAND_ARGUMENTS).Value = theArguments;
        }
        
        // Set start up project
        theStartupProject = (string) theProject.DTE.Solution.Properties.Item(STARTUP_PROJECT).Value;

        // First tries the plain project name, and falls back to the unique name when the solution
        // rejects it.
        try {

          theProject.DTE.Solution.Properties.Item(STARTUP_PROJECT).Value = theProject.Name;

        } catch(System.Runtime.InteropServices.COMException) {
          // This generally happens for CVS projects, where they are 
          // stored in the CVS root.
          // See below article for uniqueName reference
          // http://msdn.microsoft.com/library/en-us/dv_vstechart/html/vtconvisualstudioextensibilitydocumentation.asp

          string startupProjectUniqueName = getStartupProjectUniqueName (theProject);
          theProject.DTE.Solution.Properties.Item(STARTUP_PROJECT).Value = startupProjectUniqueName;
        }
      }

      /// <summary>
      /// Walks up through each parent item's containing project, prepending each name with a
      /// backslash. Example: project "Core" whose parent project is "Libs" gives folder "Libs\Core"
      /// and the result "Core (Libs\Core)".
      /// </summary>
      static string getStartupProjectUniqueName (EnvDTE.Project project) {
        // Generates uniqueName - which is supposed to match 
        // Visual Studio XML format
        // Project name followed by the path of parent projects in parenthesis.
        string folder = "";
        EnvDTE.Project current = project;
        while (true) {
          if (folder.Length != 0)
            folder = "\\" + folder;
          folder = current.Name + folder;
          if (current.ParentProjectItem == null)
            break;
          current = current.ParentProjectItem.ContainingProject;   
        }

        folder = string.Format ("{0} ({1})", project.Name, folder);
        return folder;
      }

      /// <summary>
      /// The null checks let this run safely even when setupConfiguration failed early or never
      /// ran.
      /// </summary>
      void restoreConfiguration () {
        Configuration config = theProject.ConfigurationManager.ActiveConfiguration;
        if (theConfigurationProperties != null) 
          PropertyUtils.LoadProperties (config.Properties, theConfigurationProperties);
        
        if (theStartupProject != null) 
          theProject.DTE.Solution.Properties.Item(STARTUP_PROJECT).Value = theStartupProject;
      }
    }
  }
}
