/*
 * Runs unit tests on a worker thread and reports progress through the output pane and internal
 * events. Start picks a test runner and hands execute to ThreadRunner, which raises RunStarted
 * first and RunFinnished last. In between, execute saves documents, resolves the test targets,
 * builds them when the runner asks for it, and calls Run. Run maps each target to an assembly path
 * and calls ExecuteSuite, which connects a TestListener, an AddinTraceListener and an
 * OutputAutoSpacer to the runner's Run call and prints a summary. The Site setter must run before
 * anything else, since it resolves the services the other members use.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using EnvDTE;
using TortaTec.EnvDte;
using TortaTec.ManagedAddIns.Services;
using TortaTec.Remoting;
using AlneRio.Configuration;
using AlneRio.Options;
using AlneRio.Services.Build;
using AlneRio.TestRunner;
using AlneRio.TestRunner.Framework;

namespace AlneRio.Services.TestRunner
{
    /// <summary>
    /// Derives from Component so that the hosting container's Site supplies the services, through
    /// GetService.
    /// </summary>
    public class VSTestRunner : Component
    {
        /// <summary>
        /// Automation root, used to save documents, read the active window type, execute commands,
        /// check the version string and set the status bar.
        /// </summary>
        DTE dte;
        /// <summary>
        /// Text writer of the output pane, cached from OutputWindowService in the Site setter;
        /// summary and error lines are written here.
        /// </summary>
        TextWriter output;

        TestRunnersService testRunnersService;
        TestTargetService testTargetService;
        SolutionBuilderService solutionBuilderService;
        OutputWindowService outputWindowService;
        /// <summary>
        /// Created in the Site setter; it owns the worker thread whose liveness IsTesting reports.
        /// </summary>
        ThreadRunner threadRunner;
        /// <summary>
        /// Runner chosen by the last Start call that had a non-empty name. It stays set between
        /// runs, so an empty name reuses the previous runner, and BuildRequired throws while it is
        /// still null.
        /// </summary>
        ITestRunner runner;
        WindowActivator windowActivator;
        OptionPageProperties optionPageProperties;
        /// <summary>
        /// Set by Start before the thread begins and read by execute on the worker thread, to
        /// choose between the last targets and those of the active window.
        /// </summary>
        bool runLastTargets;

        /// <summary>
        /// Binds the private execute method to a parameterless ThreadStart, so that it can run on
        /// ThreadRunner's thread.
        /// </summary>
        private class ExecuteRunner
        {
            private VSTestRunner testRunner;

            public ExecuteRunner(VSTestRunner testRunner)
            {
                this.testRunner = testRunner;
            }

            public void Run()
            {
                this.testRunner.execute();
            }
        }

        /// <summary>
        /// Runs one ThreadStart on a new thread and brackets it with the owner's RunStarted and
        /// RunFinnished notifications. An abort or an exception from the delegate becomes an
        /// Aborted or Exception event.
        /// </summary>
        private class ThreadRunner
        {
            private VSTestRunner vsTestRunner;
            private ThreadStart threadStart;
            private System.Threading.Thread thread;

            public ThreadRunner(VSTestRunner vsTestRunner)
            {
                this.vsTestRunner = vsTestRunner;
            }

            public void Start(ThreadStart threadStart)
            {
                this.threadStart = threadStart;
                start();
            }

            private void start()
            {
                thread = new System.Threading.Thread(new ThreadStart(run));
                thread.Start();
            }

            public bool IsRunning()
            {
                // The field is null before the first start and after run's finally clears it, so
                // both states count as idle.
                return thread != null && thread.IsAlive;
            }

            public void Abort()
            {
                if (thread != null) thread.Abort();
            }

            private void run()
            {
                try
                {
                    vsTestRunner.OnRunStarted();

                    // DynamicInvoke wraps an exception thrown by the delegate in a
                    // TargetInvocationException, which is why the handler below inspects
                    // InnerException.
                    threadStart.DynamicInvoke();
                }
                catch (System.Reflection.TargetInvocationException ex)
                {
                    Exception innerException = ex.InnerException;
                    // An abort requested through Abort is reported as Aborted rather than as an
                    // exception.
                    if (innerException is ThreadAbortException)
                    {
                        vsTestRunner.OnAborted();
                    }
                    else
                    {
                        Trace.WriteLine(ex);
                        vsTestRunner.OnException(innerException);
                    }
                }
                finally
                {
                    // Clearing the field first means IsRunning already returns false by the time
                    // the RunFinnished listeners run.
                    thread = null;
                    vsTestRunner.OnRunFinnished();
                }
            }
        }
		
        #region OutputSpacer
        /// <summary>
        /// Connects the output pane to an AutoSpacer. Every string written to the pane is reported
        /// to the AutoSpacer, and each OutputSpacer it raises becomes a new line in the pane.
        /// ExecuteSuite creates one spacer per suite and reads SpacerCount afterwards.
        /// </summary>
        private class OutputAutoSpacer : IDisposable
        {
            private OutputWindowService outputWindowService;
            private AutoSpacer autoSpacer;

            public OutputAutoSpacer(OutputWindowService outputWindowService)
            {
                autoSpacer = new AutoSpacer();
                this.outputWindowService = outputWindowService;
            }

            /// <summary>
            /// The subscriptions happen here rather than in the constructor, so nothing is
            /// forwarded until ExecuteSuite enters its using block.
            /// </summary>
            public void Init()
            {
                autoSpacer.OutputSpacer += new EventHandler(autoSpacer_OutputSpacer);
                outputWindowService.OutputString += new EventHandler(outputWindowService_OutputString);
            }

            /// <summary>
            /// Detaches from the pane's OutputString event, so later writes are no longer reported
            /// to this spacer.
            /// </summary>
            public void Dispose()
            {
                outputWindowService.OutputString -= new EventHandler(outputWindowService_OutputString);
                autoSpacer.Dispose();
            }

            public void InvisibleBreak()
            {
                autoSpacer.InvisibleBreak();
            }

            public int SpacerCount
            {
                get { return autoSpacer.SpacerCount; }
            }

            private void autoSpacer_OutputSpacer(object sender, EventArgs e)
            {
                outputWindowService.OutputNewLine();
            }

            private void outputWindowService_OutputString(object sender, EventArgs e)
            {
                autoSpacer.OutputString();
            }
        }
        #endregion		
		
        #region TestListener
        /// <summary>
        /// Receives per-test results from the runner and tallies them. It forwards each result as a
        /// TestEventArgs to the owner's TestFinnished event and exposes the totals that
        /// ExecuteSuite uses for its summary and to correct the result.
        /// </summary>
        private class TestListener : DisposableByRefObject, ITestListener
        {
            private VSTestRunner vsTestRunner;
            private AddinTraceListener addinTraceListener;
            private OutputAutoSpacer outputAutoSpacer;

            private string testRunner;

            private int successCount = 0;
            private int failureCount = 0;
            private int skippedCount = 0;

            public TestListener(VSTestRunner vsTestRunner, AddinTraceListener addinTraceListener, OutputAutoSpacer outputAutoSpacer)
            {
                this.vsTestRunner = vsTestRunner;
                this.addinTraceListener = addinTraceListener;
                this.outputAutoSpacer = outputAutoSpacer;
            }

            public void TestFinished(TestResultSummary summary)
            {
                try
                {
                    // The order matters. A summary that was not executed counts as skipped even if
                    // it is also flagged as a failure, and an executed summary flagged as neither
                    // failure nor success adds to no count. Example: three successes and one
                    // failure give counts of 3, 1 and 0.
                    if (!summary.IsExecuted) skippedCount++;
                    else if (summary.IsFailure) failureCount++;
                    else if (summary.IsSuccess) successCount++;

                    // Keeps the runner name from the latest summary, which is shown in brackets at
                    // the end of the suite summary line.
                    testRunner = summary.TestRunner;

                    TestEventArgs testEventArgs = new TestEventArgs();
                    testEventArgs.IsExecuted = summary.IsExecuted;
                    testEventArgs.IsFailure = summary.IsFailure;
                    testEventArgs.IsSuccess = summary.IsSuccess;
                    testEventArgs.Message = summary.Message;
                    testEventArgs.Name = summary.Name;
                    testEventArgs.StackTrace = summary.StackTrace;
                    testEventArgs.TestRunner = summary.TestRunner;
                    testEventArgs.TotalTests = summary.TotalTests;
                    vsTestRunner.OnTestFinnished(testEventArgs);

                    // Marks a test boundary for the spacer, after the listeners have been
                    // notified.
                    outputAutoSpacer.InvisibleBreak();
                }
                catch (Exception ex)
                {
                    // Exceptions from the listeners or the spacer are traced and swallowed, so
                    // they never propagate back into the test runner's callback.
                    Trace.WriteLine(ex);
                }
            }

            public int SuccessCount
            {
                get { return successCount; }
            }

            public int FailureCount
            {
                get { return failureCount; }
            }

            public int SkippedCount
            {
                get { return skippedCount; }
            }

            public string TestRunner
            {
                get { return testRunner; }
            }
        }
        #endregion TestListener

        #region AddinTraceListener
        /// <summary>
        /// Routes trace text from the test runner both to the OutputString event and to the output
        /// pane's writer. Text without a category, or with a category other than INFO, WARNING,
        /// ERROR or OUTPUT, appears only when showOutput is set.
        /// </summary>
        private class AddinTraceListener : DisposableByRefObject, ITraceListener
        {
            private readonly VSTestRunner vsTestRunner;
            private readonly OutputWindowService outputWindowService;
            private readonly bool showOutput;

            public AddinTraceListener(VSTestRunner vsTestRunner, OutputWindowService outputWindowService, bool showOutput)
            {
                this.vsTestRunner = vsTestRunner;
                this.outputWindowService = outputWindowService;
                this.showOutput = showOutput;
            }

            public void Write(string text)
            {
                if (showOutput) write(text, "DEFAULT");
            }

            public void WriteLine(string text)
            {
                if (showOutput) writeLine(text, "DEFAULT");
            }

            /// <summary>
            /// Known categories are written unchanged whatever showOutput says. Any other category
            /// is written as a prefix, so Write("x", "DEBUG") with showOutput set emits "DEBUG: x".
            /// </summary>
            public void Write(string text, string category)
            {
                switch (category)
                {
                    case "INFO":
                    case "WARNING":
                    case "ERROR":
                    case "OUTPUT":
                        write(text, category);
                        return;
                }

                if (showOutput) write(category + ": " + text, category);
            }

            public void WriteLine(string text, string category)
            {
                switch (category)
                {
                    case "INFO":
                    case "WARNING":
                    case "OUTPUT":
                        writeLine(text, category);
                        return;
                    // For whole lines, ERROR differs from Write by gaining a prefix:
                    // WriteLine("x", "ERROR") emits "Error: x".
                    case "ERROR":
                        writeLine("Error: " + text, category);
                        return;
                }

                if (showOutput) writeLine(category + ": " + text, category);
            }

			private void write(string text, string category)
            {
                // The event is raised before the pane write. In writeLine the event text carries
                // Environment.NewLine, so subscribers see the same line break the pane gets.
                vsTestRunner.OnOutputString(new OutputStringEventArgs(text, category));
                outputWindowService.TextWriter.Write(text);
            }
			
			private void writeLine(string text, string category)
            {
                vsTestRunner.OnOutputString(new OutputStringEventArgs(text + Environment.NewLine, category));
                outputWindowService.TextWriter.WriteLine(text);
            }
        }
        #endregion AddinTraceListener

        #region site
        /// <summary>
        /// Assigning a non-null site resolves every service the runner needs. Assigning null only
        /// clears the base site and keeps the earlier references.
        /// </summary>
        public override ISite Site
        {
            get { return base.Site; }
            set
            {
                base.Site = value;
                if (value != null)
                {
                    dte = (DTE)GetService(typeof(DTE));

                    outputWindowService = (OutputWindowService)GetService(typeof(OutputWindowService));
                    output = outputWindowService.TextWriter;

                    testRunnersService = (TestRunnersService)GetService(typeof(TestRunnersService));
                    testTargetService = (TestTargetService)GetService(typeof(TestTargetService));
                    solutionBuilderService = (SolutionBuilderService)GetService(typeof(SolutionBuilderService));

                    threadRunner = new ThreadRunner(this);

                    // These are the windows that EnsureActive is given. When EnsureActive returns
                    // false, execute brings the output window to the front instead.
                    windowActivator = new WindowActivator(dte, new string[] { "{4A9B7E51-AA16-11D0-A8C5-00A0C921A4D2}" /* TaskList */,
                    "{D78612C7-9962-4B83-95D9-268046DAD23A}" /* ErrorList */, Constants.vsWindowKindOutput });

                    optionPageProperties = (OptionPageProperties)GetService(typeof(OptionPageProperties));
                    // Falls back to options built from the given key path when no
                    // OptionPageProperties service is available, so ExecuteSuite can always read
                    // HideOutput.
                    if (optionPageProperties == null) optionPageProperties = new OptionPageProperties("Software\\TortaTec\\AlneRio.NET\\Options");
                }
            }
        }
        #endregion site

        #region start
        /// <summary>
        /// Returns as soon as the worker thread has started; results arrive through the events and
        /// the output pane.
        /// </summary>
        public void Start(string testRunner, bool runLastTargets)
        {
            // A null or empty name keeps the runner from the previous call.
            if (testRunner != null && testRunner.Length != 0)
                runner = testRunnersService.GetTestRunner(testRunner);

            this.runLastTargets = runLastTargets;

            ExecuteRunner executeRunner = new ExecuteRunner(this);
            threadRunner.Start(new ThreadStart(executeRunner.Run));
        }

        /// <summary>
        /// Runs on the worker thread, in a fixed order. The pane is cleared and shown first,
        /// documents are saved before any build, the targets are fixed before building, and the
        /// built paths are ready before Run looks them up.
        /// </summary>
        private void execute()
        {
            outputWindowService.OutputWindowPane.Clear();
            if (!windowActivator.EnsureActive())
                outputWindowService.BringOutputWindowToFront();

            DocumentUtilities.SaveDocuments(dte);
            // Runners that implement ITestRunnerInfo may also ask for a full File.SaveAll; other
            // runners get only the document save above.
            if (SaveAllRequired())
                dte.ExecuteCommand("File.SaveAll", "");

            TestTarget[] testTargets;
            if (runLastTargets)
            {
                testTargets = testTargetService.FindLastTestTargets();
            }
            else
            {
                // The type of the active window decides where FindTestTargets looks for targets.
                vsWindowType windowType = dte.ActiveWindow.Type;
                testTargets = testTargetService.FindTestTargets(windowType);
            }

            IDictionary targetPaths = null;
            if (BuildRequired())
            {
                // A runner that supplies build global properties is only served when the DTE
                // version string is "8.0". Otherwise the message is printed and the run ends
                // without building or testing.
                if (BuildGlobalProperties != null && dte.Version != "8.0")
                {
                    outputWindowService.OutputWindowPane.OutputString("The MSBee test runner allows unit tests to be built and executed\r\nusing .NET 1.1 from Visual Studio 2005.");
                    outputWindowService.OutputWindowPane.Activate();
                    return;
                }

                // The dictionary is handed to BuildTestTargets and then looked up by project in
                // Run, and a failed build ends the run before any test executes. When no build is
                // required the dictionary stays null, and Run falls back to each target's own
                // assembly path.
                targetPaths = new Hashtable();
                if (!solutionBuilderService.BuildTestTargets(testTargets, BuildGlobalProperties, targetPaths))
                    return;
            }

            Run(runner, testTargets, targetPaths);
        }

        /// <summary>
        /// Public, so that callers with their own targets and build output can run them directly;
        /// it runs on whichever thread calls it.
        /// </summary>
        public void Run(ITestRunner testRunner, TestTarget[] testTargets, IDictionary targetPaths)
        {
            int successCount = 0;
            int failureCount = 0;
            int skippedCount = 0;

            DateTime startTime = DateTime.Now;

            outputWindowService.OutputWindowPane.Activate();

            if (testTargets == null)
            {
                output.WriteLine("Couldn't find test targets.");
            }
            else
            {
                // Only a run with a single target gets the extra spacing in ExecuteSuite; for
                // example, two targets give verbose false.
                bool verbose = testTargets.Length == 1;
                foreach (TestTarget testTarget in testTargets)
                {
                    Project project = testTarget.GetParentProject();

                    string assemblyPath = null;
                    // Built paths take precedence over the target's own path. The lookup tries the
                    // project name first and then the project file name without its extension, so
                    // "Tests.csproj" gives "Tests".
                    if (targetPaths != null && targetPaths.Count > 0 && project != null)
                    {
                        if (project != null)
                            assemblyPath = (string)(targetPaths[project.Name] ?? targetPaths[Path.GetFileNameWithoutExtension(project.FileName)]); // MSBuild fills by project file name
                    }

                    if (assemblyPath == null)
                        assemblyPath = testTarget.GetAssemblyPath();

                    // A target without an assembly is skipped. A web site target gets its own
                    // message, and a target without a parent project is skipped silently.
                    if (assemblyPath == null)
                    {
                        string url = testTarget.FindUrl();
                        if (url != null)
                        {
                            output.WriteLine("Can't execute tests in 'Web Site' application.");
                        }
                        else
                        {
                            string projectname = project != null ? project.Name : "Unknown";
                            if (project != null)
                                output.WriteLine("Can't find assembly for project '" + projectname + "'.");
                        }

                        continue;
                    }

                    // One AutoRegisterFrameworks is created per target and disposed after that
                    // target, even when the target is skipped or an exception escapes.
                    using (AutoRegisterFrameworks autoRegisterFrameworks = new AutoRegisterFrameworks(project))
                    {
                        string testPath = testTarget.Cref;

                        // A target with no Cref means the whole assembly, which runs only if some
                        // enabled, framework-specific runner recognizes it; a target with a Cref
                        // skips this check.
                        if (testPath == null && !usesKnownTargetFramework(assemblyPath))
                        {
                            Trace.WriteLine(assemblyPath + " doesn't use known target framework");
                            continue;
                        }

                        // A null result means the suite didn't run or ran no tests, and it is
                        // counted as skipped.
                        TestRunResult testRunResult = ExecuteSuite(testRunner, project, assemblyPath, testPath, verbose);
                        if (testRunResult != null)
                        {
                            if (testRunResult.IsSuccess) successCount++;
                            else if (testRunResult.IsFailure) failureCount++;
                        }
                        else
                        {
                            skippedCount++;
                        }
                    }
                }

                outputWindowService.OutputWindowPane.Activate();
            }
        }

        /// <summary>
        /// Returns true as soon as one configured runner with a non-negative Priority and a
        /// non-null TargetFramework is a candidate for the assembly. Runners without a
        /// TargetFramework are skipped, so they never make an assembly count as known. Any
        /// exception thrown here is traced and gives false.
        /// </summary>
        private bool usesKnownTargetFramework(string assemblyPath)
        {
            try
            {
                CandidateContext candidateContext = new CandidateContext(assemblyPath);
                AlneRioConfiguration configuration = new AlneRioConfiguration();

                foreach (TestRunnerInfo testRunnerInfo in configuration.TestRunners)
                {
                    if (testRunnerInfo.Priority < 0) continue;
                    if (testRunnerInfo.TargetFramework == null) continue; /* supports all frameworks */
                    if (candidateContext.IsCandidateTestRunner(testRunnerInfo)) return true;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }

            return false;
        }
		
        /// <summary>
        /// Looks a runner up by name instead of using the active one; runners that don't implement
        /// ITestRunnerInfo always require a build.
        /// </summary>
        internal bool BuildRequired(string testRunnerName)
        {
            ITestRunner testRunner = testRunnersService.GetTestRunner(testRunnerName);
            return buildRequired(testRunner);
        }
		
        private static bool buildRequired(ITestRunner testRunner)
        {
            if (testRunner is ITestRunnerInfo)
            {
                ITestRunnerInfo testRunnerInfo = (ITestRunnerInfo)testRunner;
                return testRunnerInfo.BuildRequired;
            }

            return true;
        }

        /// <summary>
        /// Makes the same decision as buildRequired, but for the active runner, and throws when
        /// Start has not yet set one.
        /// </summary>
        internal bool BuildRequired()
        {
            if (runner == null)
                throw new Exception("There is no active test runner");

            ITestRunner testRunner = runner;
            if (testRunner is ITestRunnerInfo)
            {
                ITestRunnerInfo testRunnerInfo = (ITestRunnerInfo)testRunner;
                return testRunnerInfo.BuildRequired;
            }

            return true;
        }

        /// <summary>
        /// Unlike BuildRequired, this defaults to false for runners without ITestRunnerInfo.
        /// </summary>
        internal bool SaveAllRequired()
        {
            ITestRunnerInfo testRunnerInfo = runner as ITestRunnerInfo;
            if (testRunnerInfo != null)
                return testRunnerInfo.SaveAllRequired;

            return false;
        }

        /// <summary>
        /// Null for runners without ITestRunnerInfo; a non-null value triggers the version check in
        /// execute.
        /// </summary>
        internal IDictionary BuildGlobalProperties
        {
            get
            {
                ITestRunnerInfo testRunnerInfo = runner as ITestRunnerInfo;
                if (testRunnerInfo != null)
                    return testRunnerInfo.BuildGlobalProperties;

                return null;
            }
        }

        #endregion start

        #region abort
        /// <summary>
        /// Can be called from any thread while a run is in progress; exceptions are traced and
        /// never thrown to the caller.
        /// </summary>
        public void Abort()
        {
            try
            {
                Trace.WriteLine("Start VSTestRunner.Abort");
                // The lock keeps two concurrent Abort calls from interleaving their runner and
                // thread aborts.
                lock (this)
                {
                    try { if (runner != null) runner.Abort(); } // the test first: Mono's TCP channel loses a thread abort that hits its read
                    finally { threadRunner.Abort(); } // even when the runner can't abort (Silverlight's throws)
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex, "VSTestRunner.Abort");
            }
            finally
            {
                Trace.WriteLine("End VSTestRunner.Abort");
            }
        }
        #endregion

        /// <summary>
        /// True from the moment the worker thread starts until run's finally clears the thread.
        /// </summary>
        public bool IsTesting
        {
            get { return threadRunner.IsRunning(); }
        }

        #region testrunner event handling
        /* suite */
        internal event EventHandler SuiteStarted;
        /// <summary>
        /// The suite events bracket each ExecuteSuite call that gets as far as starting the runner,
        /// and they are raised on the thread running ExecuteSuite.
        /// </summary>
        internal event EventHandler SuiteFinnished;

        /* run */
        internal event EventHandler RunStarted;
        /// <summary>
        /// ThreadRunner raises the run events around each Start; RunFinnished is raised even after
        /// an abort or an exception.
        /// </summary>
        internal event EventHandler RunFinnished;

        /* abort */
        internal event EventHandler Aborted;

        /* exception */
        internal event UnhandledExceptionEventHandler Exception;

        /* test */
        internal event TestEventHandler TestFinnished;

        /* output */
        internal event OutputStringEventHandler OutputString;

        /// <summary>
        /// The active runner is told first, if it implements ITestRunnerListener, and then the
        /// event subscribers.
        /// </summary>
        protected void OnRunStarted()
        {
            ITestRunnerListener runnerListener = runner as ITestRunnerListener;
            if (runnerListener != null)
                runnerListener.RunStarted(this, EventArgs.Empty);

            if (RunStarted != null)
                RunStarted(this, EventArgs.Empty);
        }

        protected void OnRunFinnished()
        {
            ITestRunnerListener runnerListener = runner as ITestRunnerListener;
            if (runnerListener != null)
                runnerListener.RunFinnished(this, EventArgs.Empty);

            if (RunFinnished != null)
                RunFinnished(this, EventArgs.Empty);
        }

        protected void OnSuiteStarted()
        {
            if (SuiteStarted != null)
                SuiteStarted(this, EventArgs.Empty);
        }

        protected void OnSuiteFinnished()
        {
            if (SuiteFinnished != null)
                SuiteFinnished(this, EventArgs.Empty);
        }

        protected void OnAborted()
        {
            if (Aborted != null)
                Aborted(this, EventArgs.Empty);
        }

        protected void OnException(Exception e)
        {
            /* false = the runtime is not terminating */
            UnhandledExceptionEventArgs eventArgs = new UnhandledExceptionEventArgs(e, false);
            if (Exception != null)
                Exception(this, eventArgs);
        }

        protected void OnTestFinnished(TestEventArgs e)
        {
            if (TestFinnished != null)
                TestFinnished(this, e);
        }

        protected void OnOutputString(OutputStringEventArgs e)
        {
            if (OutputString != null)
                OutputString(this, e);
        }

        /// <summary>
        /// Subscribes all eight handler methods of the listener; calling it twice subscribes them
        /// twice.
        /// </summary>
        public void AddListener(IVSTestListener listener)
        {
            SuiteStarted += new EventHandler(listener.SuiteStarted);
            SuiteFinnished += new EventHandler(listener.SuiteFinnished);

            RunStarted += new EventHandler(listener.RunStarted);
            RunFinnished += new EventHandler(listener.RunFinnished);

            Aborted += new EventHandler(listener.Aborted);

            Exception += new UnhandledExceptionEventHandler(listener.Exception);

            TestFinnished += new TestEventHandler(listener.TestFinnished);

            OutputString += new OutputStringEventHandler(listener.OutputString);
        }

        /// <summary>
        /// Removal works with fresh delegates because delegates on the same target and method
        /// compare equal. Each call removes one earlier subscription.
        /// </summary>
        public void RemoveListener(IVSTestListener listener)
        {
            SuiteStarted -= new EventHandler(listener.SuiteStarted);
            SuiteFinnished -= new EventHandler(listener.SuiteFinnished);

            RunStarted -= new EventHandler(listener.RunStarted);
            RunFinnished -= new EventHandler(listener.RunFinnished);

            Aborted -= new EventHandler(listener.Aborted);

            Exception -= new UnhandledExceptionEventHandler(listener.Exception);

            TestFinnished -= new TestEventHandler(listener.TestFinnished);

            OutputString -= new OutputStringEventHandler(listener.OutputString);
        }
        #endregion testrunner event handling

        #region execute
        /// <summary>
        /// Returns the runner's result adjusted by the listener's counts. It returns null when the
        /// assembly is missing or invalid, when no tests ran, or when a socket, remoting or other
        /// exception occurred. A blank line ends the suite's output unless the thread is aborted.
        /// </summary>
        public TestRunResult ExecuteSuite(ITestRunner testRunner, Project project, string assemblyPath, string testPath, bool verbose)
        {
            TestRunResult testRunResult;
            string assemblyName = Path.GetFileName(assemblyPath);

            try
            {
                // Runs before the existence checks, so a stale DLL next to an EXE target is
                // removed before the runner loads anything.
                deleteDllIfExeWithSamePath(assemblyPath);

                // Both checks apply only to runners that need a build; other runners may receive a
                // path that isn't an existing assembly.
                if (buildRequired(testRunner) && !File.Exists(assemblyPath))
                {
                    output.WriteLine(assemblyName + " doesn't exist.");
                    output.WriteLine("Please ensure that the project has been compiled.");
                    testRunResult = null;
                }
                else if (buildRequired(testRunner) && !ProjectUtils.IsAssembly(assemblyPath))
                {
                    output.WriteLine(assemblyName + " isn't a .NET assembly.");
                    testRunResult = null;
                }
                else
                {
                    output.WriteLine("------ Test started: Assembly: " + assemblyName + " ------");

                    // Output is shown when the option doesn't hide it, or when a specific test was
                    // targeted through a Cref.
                    bool showOutput = !optionPageProperties.HideOutput || testPath != null;

                    OutputAutoSpacer outputAutoSpacer = new OutputAutoSpacer(outputWindowService);
                    AddinTraceListener addinTraceListener = new AddinTraceListener(this, outputWindowService, showOutput);
                    TestListener testListener = new TestListener(this, addinTraceListener, outputAutoSpacer);

                    try
                    {
                        OnSuiteStarted();

                        DateTime suiteStartTime = DateTime.Now;

                        // Runners that accept a project are given the current one before Run.
                        IProjectTestRunner projectTestRunner = testRunner as IProjectTestRunner;
                        if (projectTestRunner != null)
                            projectTestRunner.CurrentProject = project;

                        // The spacer listens only while the runner runs, and it is disposed before
                        // the summary lines are written.
                        using (outputAutoSpacer)
                        {
                            outputAutoSpacer.Init();

                            testRunResult = testRunner.Run(testListener, addinTraceListener, assemblyPath, testPath);
                        }

                        // For a single target, this adds a blank line between the test output and
                        // the summary when the spacer emitted none.
                        if (verbose)
                        {
                            if (outputAutoSpacer.SpacerCount == 0)
                                outputWindowService.OutputNewLine();
                        }

                        if (testRunResult != null)
                        {
                            // Any failure reported through the listener overrides what the runner
                            // returned.
                            if (testListener.FailureCount > 0)
                            {
                                testRunResult.IsFailure = true;
                                testRunResult.IsSuccess = false;
                                testRunResult.IsExecuted = true;
                            }

                            // A run in which the listener saw no tests is reported as null, so Run
                            // counts it as skipped and no summary is printed; counts of 0, 0 and 0
                            // give null.
                            int totalTests = testListener.SuccessCount + testListener.FailureCount + testListener.SkippedCount;
                            if (totalTests == 0)
                                testRunResult = null;
                        }

                        DateTime suiteEndTime = DateTime.Now;
                        TimeSpan suiteTime = suiteEndTime - suiteStartTime;

                        if (testRunResult != null)
                        {
                            // Example: 5 passed, 1 failed and 2 skipped in 1.234 seconds prints "5
                            // passed, 1 failed, 2 skipped (see 'Task List'), took 1.23 seconds
                            // (name).", where name is the last runner name the listener saw.
                            string skipped = testListener.SkippedCount == 0 ? "" : " (see 'Task List')";
                            string resultMessage = String.Format("{0} passed, {1} failed, {2} skipped{3}, took {4:F2} seconds ({5}).",
                                testListener.SuccessCount, testListener.FailureCount, testListener.SkippedCount, skipped, suiteTime.TotalSeconds, testListener.TestRunner);
                            output.WriteLine(resultMessage);
                        }
                    }
                    catch (ThreadAbortException)
                    {
                        // Reports the abort in the pane and the status bar, then rethrows so the
                        // abort keeps unwinding the worker thread.
                        output.WriteLine();
                        output.WriteLine("Test(s) Aborted");
                        dte.StatusBar.Text = "Test(s) Aborted";
                        throw;
                    }
                    finally
                    {
                        // Runs on every path, abort included, so SuiteFinnished always pairs with
                        // SuiteStarted and both listeners are disposed.
                        OnSuiteFinnished();
                        testListener.Dispose();
                        addinTraceListener.Dispose();
                    }
                }
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                // Socket and remoting failures have their message shown in the pane, while any
                // other exception is only traced; all three give null.
                output.WriteLine(ex.Message);
                testRunResult = null;
            }
            catch (System.Runtime.Remoting.RemotingException ex)
            {
                output.WriteLine(ex.Message);
                testRunResult = null;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                testRunResult = null;
            }

            output.WriteLine();
            return testRunResult;
        }

        /// <summary>
        /// Acts only on .exe paths, compared case-insensitively through ToLower: for "bin\App.exe"
        /// it deletes "bin\App.dll" if that file exists. A failed delete prints the error and lets
        /// the suite continue.
        /// </summary>
        private void deleteDllIfExeWithSamePath(string assemblyPath)
        {
            if (Path.GetExtension(assemblyPath).ToLower() != ".exe")
                return;

            string dll = Path.ChangeExtension(assemblyPath, "dll");
            if (!File.Exists(dll))
                return;

            try
            {
                output.WriteLine("Deleting old DLL file '" + dll + "'");
                File.Delete(dll);
            }
            catch (Exception e)
            {
                output.WriteLine(e.Message);
            }
        }
        #endregion execute
    }
}
