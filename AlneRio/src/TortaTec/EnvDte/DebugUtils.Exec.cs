using System;
using EnvDTE;

namespace TortaTec.EnvDte {
  internal partial class DebugUtils {
    private partial class DebugProgramCommand {
      /// <summary>
      /// Points the project's start settings at the program, starts debugging, waits until the
      /// debugger is back in design mode, then restores the settings.
      /// </summary>
      public void Exec () {
        setupConfiguration ();
        try {
          theDebuggerEvents = dte.Events.DebuggerEvents;
          theOnEnterDesignModeEventHandler = new _dispDebuggerEvents_OnEnterDesignModeEventHandler (OnEnterDesignMode);
          theDebuggerEvents.OnEnterDesignMode += theOnEnterDesignModeEventHandler;
          dte.Debugger.Go (false);
          WaitForDesignMode ();
        } finally {
          restoreConfiguration ();
        }
      }
    }
  }
}
