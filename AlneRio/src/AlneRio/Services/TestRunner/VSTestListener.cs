/*
 * Turns test-runner callbacks into IDE feedback: status bar text, a progress bar and animation,
 * task list entries for skipped tests, and error list stack traces for failures. The Site setter
 * fetches its collaborators from the hosting container, registers with VSTestRunner, and
 * subscribes to build-begin events. Calls are expected in this order: RunStarted, then for each
 * suite SuiteStarted, TestFinnished per test and SuiteFinnished, then RunFinnished. Per-suite
 * counters are reset at each suite start and added into run-wide totals at suite end. Every
 * callback catches exceptions and writes them to Trace, so a failure inside the listener does not
 * escape to its caller.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting.Lifetime;
using EnvDTE;
using TortaTec.ManagedAddIns.Services;
using AlneRio.Options;
using AlneRio.Services.Build;

namespace AlneRio.Services.TestRunner {
 public class VSTestListener : Component, IVSTestListener {
  /// <summary>
  /// Column threshold used by formatFailedDescription: a header longer than this puts the message
  /// on a new, indented line.
  /// </summary>
  public const int MAX_LINE_LENGTH=120; //columns
  private DTE dte;
  private SolutionBuilderService solutionBuilderService;
  private OutputWindowService outputWindowService;
  private TaskListService taskListService;
  private ErrorListService errorListService;
  private OptionPageProperties optionPageProperties;
  private TextWriter output;
  private VSTestRunner vsTestRunner;
  private BuildEvents buildEvents;

  public override ISite Site {
   get { return base.Site; }
   set {
    base.Site = value;
    // Wiring happens only when a non-null site is assigned. Only the option properties have a
    // fallback instance; the other services are used straight after lookup.
    if (value != null) {
     dte = (DTE)GetService(typeof(DTE));
     solutionBuilderService = (SolutionBuilderService)GetService(typeof(SolutionBuilderService));
     outputWindowService = (OutputWindowService)GetService(typeof(OutputWindowService));
     output = outputWindowService.TextWriter;
     taskListService = (TaskListService)GetService(typeof(TaskListService));
     errorListService = (ErrorListService)GetService(typeof(ErrorListService));
     optionPageProperties = (OptionPageProperties)GetService(typeof(OptionPageProperties));
     if (optionPageProperties == null) optionPageProperties = new OptionPageProperties("Software\\TortaTec\\AlneRio.NET\\Options");
     vsTestRunner = (VSTestRunner)GetService(typeof(VSTestRunner));
     vsTestRunner.AddListener(this);
     // Keeping BuildEvents in a field keeps the COM event source referenced, so the OnBuildBegin
     // subscription stays attached.
     buildEvents = dte.Events.BuildEvents;
     buildEvents.OnBuildBegin += new _dispBuildEvents_OnBuildBeginEventHandler(BuildEvents_OnBuildBegin);
    }
   }
  }

  private void BuildEvents_OnBuildBegin(vsBuildScope Scope, vsBuildAction Action) {
   try {
    // A build that begins while SolutionBuilderService reports IsBuilding leaves the output pane
    // as it is; any other build clears it.
    if (solutionBuilderService.IsBuilding) {
     return;
    }
    outputWindowService.OutputWindowPane.Clear();
   } catch (Exception e) {
    Trace.WriteLine(e);
   }
  }

  public void RunStarted(object sender, EventArgs e) {
   try {
    runSuiteCount = 0;
    runSuccessCount = 0;
    runFailureCount = 0;
    runSkippedCount = 0;
    runStarted = DateTime.Now;
    // Resetting this latch lets the output window be brought forward once more in the new run.
    isShowingOutputWindow = false;
    taskListService.Clear();
    errorListService.ClearLastError();
    dte.StatusBar.Clear();
   } catch (Exception ex) {
    Trace.WriteLine(ex);
   }
  }

  public void RunFinnished(object sender, EventArgs e) {
   try {
    // The summary line appears only when more than one suite ran at least one test. For example,
    // suites with 3 and 2 passing tests print "5 passed, 0 failed, 0 skipped".
    if (runSuiteCount > 1) {
     DateTime runEnded = DateTime.Now;
     TimeSpan span = runEnded - runStarted;
     output.WriteLine(string.Format("========== Total Tests: {0} passed, {1} failed, {2} skipped, took {3:F2} seconds ==========", runSuccessCount, runFailureCount, runSkippedCount, span.TotalSeconds));
    }
    if (errorListService.ActivePointAtEndOfDocument) {
     errorListService.MoveToLastError();
    }
    //show Tasks for Skipped tests unless we have real failures (failures are very important and shouldn't be hidden)
    if (runSuccessCount == 0 && runFailureCount == 0 && runSkippedCount > 0) {
     taskListService.EnsureVisible();
    }
    // Example final text: "4 Passed, 1 Failed, 2 Skipped (see 'Task List' for details)".
    string message=string.Format("{0} Passed, {1} Failed, {2} Skipped", runSuccessCount, runFailureCount, runSkippedCount);
    if (runSkippedCount > 0) {
     message+=" (see 'Task List' for details)";
    }
    dte.StatusBar.Text=message;
   } catch (Exception ex) {
    Trace.WriteLine(ex);
   }
  }

  public void Aborted(object sender, EventArgs e) {
  }

  public void Exception(object sender, UnhandledExceptionEventArgs e) {
  }

  /// <summary>
  /// Per-suite counters, reset by SuiteStarted and exposed through the properties below. totalTests
  /// holds the latest TotalTests value reported by a test event.
  /// </summary>
  private int successCount=0, failureCount=0, skippedCount=0, totalCount=0;
  private int totalTests=0;
  private bool isShowingOutputWindow;

  /// <summary>
  /// Run-wide totals, built up from the suite counters in SuiteFinnished and reset by RunStarted.
  /// </summary>
  private int runSuiteCount=0, runSuccessCount=0, runFailureCount=0, runSkippedCount=0;
  private DateTime runStarted;

  public void SuiteStarted(object sender, EventArgs e) {
   try {
    totalCount = 0;
    successCount = 0;
    failureCount = 0;
    skippedCount = 0;
    dte.StatusBar.Text = "Testing Started";
    dte.StatusBar.Animate(true, vsStatusAnimation.vsStatusAnimationGeneral);
   } catch (Exception ex) {
    Trace.WriteLine(ex);
   }
  }

  public void SuiteFinnished(object sender, EventArgs e) {
   try {
    // A suite with no finished tests does not raise runSuiteCount. Its counters, all zero, are
    // still added to the totals.
    if (totalCount > 0) {
     runSuiteCount++;
    }
    runFailureCount+=failureCount;
    runSuccessCount+=successCount;
    runSkippedCount+=skippedCount;
    dte.StatusBar.Progress(false, "", 0, 1);
    dte.StatusBar.Animate(false, vsStatusAnimation.vsStatusAnimationGeneral);
   } catch (Exception ex) {
    Trace.WriteLine(ex);
   }
  }

  public void TestFinnished(object sender, TestEventArgs e) {
   try {
    totalCount++;
    totalTests=e.TotalTests;
    // Clamps the progress values so total is at least 1 and the step never exceeds total. For
    // example, TotalTests 0 after three tests gives total 1 and step 1.
    int currentStep = totalCount;
    int total = totalTests;
    if (total <= 0) {
     total = 1;
    }
    if (currentStep > total) {
     currentStep = total;
    }
    dte.StatusBar.Progress(true, "testing", currentStep, total);
    // A test that was not executed counts as skipped whatever its other flags. Otherwise failure
    // wins over success. An executed test that is neither only raises totalCount.
    if (!e.IsExecuted) {
     ++skippedCount;
     dte.StatusBar.Text = e.Name + " (skipped)";
     string description=formatSkippedDescription(e.Message);
     taskListService.Add(description, e.Name);
    } else if (e.IsFailure) {
     ++failureCount;
     dte.StatusBar.Text = e.Name + " (failed)";
     ShowOutputWindowIfHidden();
     string description=formatFailedDescription(e.Name, e.Message);
     errorListService.WriteStackTrace(description, e.StackTrace, e.Name);
    } else if (e.IsSuccess) {
     ++successCount;
     dte.StatusBar.Text = e.Name + " (passed)";
    }
   } catch (Exception ex) {
    Trace.WriteLine(ex);
   }
  }

  /// <summary>
  /// Null or empty messages become "Skipped test.", so every task entry has text.
  /// </summary>
  private static string formatSkippedDescription(string description) {
   if (description == null || description == "") {
    return "Skipped test.";
   } else {
    return description;
   }
  }

  /// <summary>
  /// The header is "Test '&lt;name&gt;' failed:", which is 15 characters plus the name. It exceeds
  /// 120 only for names longer than 105 characters; then the message goes on a new tab-indented
  /// line unless it already starts with a line break. Shorter headers get a single space before the
  /// message.
  /// </summary>
  private static string formatFailedDescription(string name, string message) {
   string line = "Test '" + name + "' failed:";
   if (!(message == null || message == "")) {
    if (line.Length > MAX_LINE_LENGTH) {
     if (!message.StartsWith("\r\n") && !message.StartsWith("\n")) {
      line += Environment.NewLine + "\t";
     }
    } else {
     line += " ";
    }
    line += message;
   }
   return line;
  }

  public void OutputString(object sender, OutputStringEventArgs e) {
   try {
    // The comparison is exact and case-sensitive; output in any other category brings the output
    // window forward.
    if (e.Category != "INFO") {
     ShowOutputWindowIfHidden();
    }
   } catch (Exception ex) {
    Trace.WriteLine(ex);
   }
  }

  /// <summary>
  /// Does nothing when the option is off or the IDE is in debug mode. Otherwise it calls
  /// ShowIfHidden only once per run, because of the isShowingOutputWindow latch.
  /// </summary>
  private void ShowOutputWindowIfHidden() {
   if (!optionPageProperties.ActivateOutputWindow) {
    return;
   }
   if (dte.Mode == vsIDEMode.vsIDEModeDebug) {
    return;
   }
   if (!isShowingOutputWindow) {
    isShowingOutputWindow = true;
    outputWindowService.ShowIfHidden();
   }
  }

  public int SuccessCount {
   get { return successCount; }
  }
  public int FailureCount {
   get { return failureCount; }
  }
  public int SkippedCount {
   get { return skippedCount; }
  }
  public int TotalCount {
   get { return totalCount; }
  }
  public int TotalTests {
   get { return totalTests; }
  }

  /// <summary>
  /// When the lease is still in its Initial state, a zero InitialLeaseTime means the remoting lease
  /// never expires, so the listener stays reachable by remote callers.
  /// </summary>
  public override object InitializeLifetimeService() {
   ILease lease = (ILease)base.InitializeLifetimeService();
   if (lease.CurrentState == LeaseState.Initial) {
    lease.InitialLeaseTime = TimeSpan.Zero;
   }
   return lease;
  }
 }
}
