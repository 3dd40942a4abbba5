/*
 * Runs MSTest tests inside the current process and reports each result to an ITestListener. The
 * three public entry points each wrap a different IFilter and hand it to run. run opens a deployer
 * on the current directory, asks the subclass for test elements, and creates the adapter named by
 * the first element. It then builds a run context as a remoting proxy that answers three property
 * getters, and runs every element through that adapter. Results come back through ResultSink,
 * which splits data-driven aggregations into one result per row, converts outcomes to framework
 * states and records whether anything failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using SystemTrace = System.Diagnostics.Trace;
using Microsoft.VisualStudio.TestTools.Common;
using Microsoft.VisualStudio.TestTools.Execution;
using Microsoft.VisualStudio.TestTools.TestAdapter;
using TestResult = Microsoft.VisualStudio.TestTools.Common.TestResult;
using AlneRio.Framework;
using AlneRio.Framework.Options;

namespace AlneRio.MSTestRunner
{
    /// <summary>
    /// Subclasses supply discovery through FindTestElements; execution, deployment and result
    /// reporting stay here.
    /// </summary>
    public abstract class BaseUnitTestRunner : ITestRunner
    {
        public TestRunState RunAssembly(ITestListener testListener, Assembly assembly)
        {
            return run(testListener, assembly, new AssemblyFilter());
        }

        /// <summary>
        /// MethodInfo is tested before Type, so a method member never falls through to the type
        /// check; any other member kind, such as a property or field, is warned about and yields
        /// Error without running anything.
        /// </summary>
        public TestRunState RunMember(ITestListener testListener, Assembly assembly, MemberInfo member)
        {
            MethodInfo method = member as MethodInfo;
            if (method != null)
                return run(testListener, assembly, new MethodFilter(method));

            Type type = member as Type;
            if (type != null)
                return run(testListener, assembly, new TypeFilter(type));

            testListener.WriteLine("Unsupported member type: " + member.GetType().Name, Category.Warning);
            return TestRunState.Error;
        }

        public TestRunState RunNamespace(ITestListener testListener, Assembly assembly, string ns)
        {
            return run(testListener, assembly, new NamespaceFilter(ns));
        }

        /// <summary>
        /// The steps are ordered: elements are found and marked while ItemDeployer is live, the
        /// adapter is initialized before any Run call, and PreTestRunFinished comes before Cleanup.
        /// </summary>
        private TestRunState run(ITestListener testListener, Assembly assembly, IFilter filter)
        {
            // The working directory serves three purposes: it is where deployment items are
            // copied, it is the base for finding the run configuration file, and it is what tests
            // read as their deployment directory.
            string deploymentDir = Directory.GetCurrentDirectory();
            // ItemDeployer is assigned only here and disposed when this block exits, including on
            // the early NoTests return. AssignIsRunnable deploys items through it, so it works
            // only while a run is in progress.
            using (ItemDeployer = new SmartItemDeployer(testListener, deploymentDir))
            {
                // in MSTest, a Category maps to a TestProperty with Name="TestCategory"
                CategoryFilter categoryFilter = new CategoryFilter(
                    AlneRioOptions.IncludeCategories,
                    AlneRioOptions.ExcludeCategories);

                List<TestElement> testElements = FindTestElements(filter, categoryFilter, assembly);
                if (testElements.Count == 0)
                    return TestRunState.NoTests;
                // Only the first element's Adapter type name is loaded, and every element is then
                // run through that single adapter; passing true makes an unloadable type name
                // throw rather than return null.
                Type type = Type.GetType(testElements[0].Adapter, true);
                ITestAdapter testAdapter = (ITestAdapter)Activator.CreateInstance(type);

                TestRunConfiguration runConfiguration = new TestRunConfiguration("AlneRio", "AlneRio.testrunconfig");
                // Both flags are turned off through reflection, which keeps execution in this
                // process and leaves the item copies made by SmartItemDeployer as the only
                // deployment.
                typeof(TestRunConfiguration).GetProperty("IsDeploymentEnabled").SetValue(runConfiguration, false, null);
                typeof(TestRunConfiguration).GetProperty("IsExecutedOutOfProc").SetValue(runConfiguration, false, null);
                // The count passed here is only a starting value: ResultSink raises it whenever a
                // data-driven test reports several rows.
                ResultSink resultSink = new ResultSink(testListener, testElements.Count);
                IRunContext runContext = createRunContext(resultSink, runConfiguration, testElements);
                testAdapter.Initialize(runContext);
                ITestContext testContext = new TestContext(runContext);
                // The same directory is stored under both property names, so a test sees it
                // whichever name it reads.
                testContext.Properties["TestDeploymentDir"] = deploymentDir;
                testContext.Properties["DeploymentDirectory"] = deploymentDir;

                foreach (TestElement testElement in testElements)
                {
                    testAdapter.Run(testElement, testContext);
                }

                testAdapter.PreTestRunFinished(runContext);
                testAdapter.Cleanup();

                // IsFailure is set only when an outcome is Failed or Error. Ignored, inconclusive
                // and not-runnable tests therefore still give Success.
                return resultSink.IsFailure ? TestRunState.Failure : TestRunState.Success;
            }
        }

        protected ItemDeployer ItemDeployer { get; private set; }

        /// <summary>
        /// Returns the tests that match both filters; an empty list makes run return NoTests before
        /// any adapter is created.
        /// </summary>
        internal abstract List<TestElement> FindTestElements(IFilter filter, CategoryFilter categoryFilter, Assembly assembly);

        /// <summary>
        /// The checks run in a fixed order: the ignore flag, the category filter, HostType, then
        /// deployment of each item. The first check that fails marks the element not runnable with
        /// its message and stops. When every check passes, nothing is assigned, so the element
        /// keeps its current runnable state. For example, an ignored test whose description is
        /// "slow" gets the message "Ignoring test. slow".
        /// </summary>
        internal void AssignIsRunnable(TestElement testElement, bool ignore, CategoryFilter categoryFilter, IList<string> testCategories, bool hasHostType)
        {
            if (ignore)
            {
                string message = "Ignoring test.";
                if (!String.IsNullOrEmpty(testElement.Description))
                {
                    message += " " + testElement.Description;
                }
                testElement.AssignIsRunnable(false, message);
                return;
            }

            string filterMessage;
            // filterMessage is reused below as the out message for deployment failures.
            if (!categoryFilter.Include(testCategories, out filterMessage))
            {
                testElement.AssignIsRunnable(false, filterMessage);
                return;
            }

            // the HostType attribute has something to do with web site tests,
            // so don't worry about running these
            //
            if (hasHostType)
            {
                testElement.AssignIsRunnable(false, "Skipping test with HostType attribute.");
                return;
            }

            // this makes sure our deployment items are copied to the deployment directory
            // based on the local relative paths to those items for each test
            //
            foreach (DeploymentItem deploymentItem in testElement.DeploymentItems)
            {
                // Deployment stops at the first item that fails, and items already copied for this
                // test are left in place.
                bool isSuccess = ItemDeployer.TryDeployItem(deploymentItem.Path, deploymentItem.OutputDirectory, out filterMessage);
                if (!isSuccess)
                {
                    testElement.AssignIsRunnable(false, filterMessage);
                    return;
                }
            }
        }

        private IRunContext createRunContext(IResultSink resultSink, TestRunConfiguration runConfiguration, List<TestElement> testElements)
        {
            Type type = typeof(IRunContext);
            if (MSTestVersion == new Version("10.0.0.0"))
            {
                type = Type.GetType("Microsoft.VisualStudio.TestTools.Agent.RunContext, Microsoft.VisualStudio.QualityTools.AgentObject, Version=10.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", true);
            }
            RunContextProxy runContextProxy = new RunContextProxy(resultSink, runConfiguration, testElements, type);
            // Every member call on the returned object is routed to RunContextProxy.Invoke.
            return (IRunContext)runContextProxy.GetTransparentProxy();
        }

        /// <summary>
        /// Reads the version of the assembly that defines ITip, which is the loaded MSTest common
        /// assembly.
        /// </summary>
        protected Version MSTestVersion
        {
            get
            {
                return typeof(ITip).Assembly.GetName().Version;
            }
        }

        private class SmartItemDeployer : ItemDeployer
        {
            private ITestListener testListener;
            private string deploymentDir;
            private IList<string> sourceDirectories;

            public SmartItemDeployer(ITestListener testListener, string deploymentDir)
                : base(deploymentDir)
            {
                this.testListener = testListener;
                this.deploymentDir = deploymentDir;
            }

            /// <summary>
            /// The directory list is computed on first access and then reused for the deployer's
            /// lifetime.
            /// </summary>
            protected override IList<string> SourceDirectories
            {
                get
                {
                    if (sourceDirectories == null)
                    {
                        sourceDirectories = getSourceDirectories(testListener, deploymentDir);
                    }
                    return sourceDirectories;
                }
            }

            /// <summary>
            /// Source directories are searched with the configuration file's directory first, when
            /// one is found, then the deployment directory. For example, a configuration at
            /// C:\sol\Local.testrunconfig with deployment in C:\sol\bin gives {C:\sol, C:\sol\bin}.
            /// A failure message is only written as a warning; the list is still built.
            /// </summary>
            private static IList<string> getSourceDirectories(ITestListener testListener, string deploymentDir)
            {
                string failureMessage;
                string configurationFile = TestRunConfigurationUtilities.FindConfigurationFile(deploymentDir, out failureMessage);
                if (failureMessage != null)
                {
                    testListener.WriteLine(failureMessage, Category.Warning);
                }

                List<string> result = new List<string>();
                if (configurationFile != null)
                {
                    string configurationDirectory = Path.GetDirectoryName(configurationFile);
                    result.Add(configurationDirectory);
                }
                result.Add(deploymentDir);
                return result;
            }
        }

        private class RunContextProxy : System.Runtime.Remoting.Proxies.RealProxy
        {
            public RunContextProxy(IResultSink resultSink, TestRunConfiguration runConfiguration, List<TestElement> testElements, Type runContextType)
                : base(runContextType)
            {
                this.resultSink = resultSink;
                this.runConfig = new RunConfig(runConfiguration, testElements.ToArray());
            }

            /// <summary>
            /// Requests are matched by getter name alone. Calls other than the three known getters
            /// are traced and answered with the typeof(void) object as their return value.
            /// </summary>
            public override System.Runtime.Remoting.Messaging.IMessage Invoke(System.Runtime.Remoting.Messaging.IMessage request)
            {
                System.Runtime.Remoting.Messaging.IMethodCallMessage methodCallMessage = (System.Runtime.Remoting.Messaging.IMethodCallMessage)request;
                object value;
                switch (methodCallMessage.MethodName)
                {
                    case "get_RunConfig":
                        value = runConfig;
                        break;

                    case "get_ResultSink":
                        value = resultSink;
                        break;

                    case "get_RunContextVariables":
                        value = runContextVariables;
                        break;

                    default:
                        SystemTrace.WriteLine("Unknown MethodName: " + methodCallMessage.MethodName);
                        value = typeof(void);
                        break;
                }

                // The reply carries no out arguments, which is sufficient because only property
                // getters are answered.
                return new System.Runtime.Remoting.Messaging.ReturnMessage(value, new object[0], 0, methodCallMessage.LogicalCallContext, methodCallMessage);
            }

            private IResultSink resultSink;
            private IExecutionRunConfiguration runConfig;
            /// <summary>
            /// Created once per proxy, so the run-context variables are shared by every test in the
            /// run.
            /// </summary>
            private IContextAccessor runContextVariables = new ContextAccessor();
        }

        private class RunConfig : IExecutionRunConfiguration
        {
            public RunConfig(TestRunConfiguration runConfiguration, ITestElement[] testElements)
            {
                this.testElements = testElements;
                // Passing true allows a non-public parameterless constructor of TestRun to be
                // used.
                this.testRun = (TestRun)Activator.CreateInstance(typeof(TestRun), true);
                this.testRun.RunConfiguration = runConfiguration;
            }

            public ITestElement[] TestElements
            {
                get
                {
                    return testElements;
                }
            }

            public TestRun TestRun
            {
                get
                {
                    return testRun;
                }
            }

            private ITestElement[] testElements;
            private TestRun testRun;
        }

        /// <summary>
        /// A single instance serves every test in the loop, so Properties and TestContextVariables
        /// carry over from one test to the next; ResultSink and RunContextVariables are passed
        /// through to the run-context proxy.
        /// </summary>
        [Serializable]
        private class TestContext : ITestContext
        {
            public TestContext(IRunContext runContext)
            {
                this.runContext = runContext;
            }

            public IDictionary<string, object> Properties
            {
                get
                {
                    return properties;
                }
            }

            public IResultSink ResultSink
            {
                get
                {
                    return runContext.ResultSink;
                }
            }

            public IContextAccessor RunContextVariables
            {
                get
                {
                    return runContext.RunContextVariables;
                }
            }

            public IContextAccessor TestContextVariables
            {
                get
                {
                    return testContextVariables;
                }
            }

            private IRunContext runContext;
            private IDictionary<string, object> properties = new Dictionary<string, object>();
            private IContextAccessor testContextVariables = new ContextAccessor();
        }

        /// <summary>
        /// The Add methods use Dictionary.Add, so adding a key that already exists throws. For a
        /// missing or null value, GetObject and GetStringValue return null, while GetIntValue and
        /// GetDoubleValue unbox null and throw NullReferenceException.
        /// </summary>
        [Serializable]
        private class ContextAccessor : IContextAccessor
        {
            public void AddDoubleValue(string key, double value)
            {
                dictionary.Add(key, value);
            }

            public void AddIntValue(string key, int value)
            {
                dictionary.Add(key, value);
            }

            public void AddObject(string key, object value)
            {
                dictionary.Add(key, value);
            }

            public void AddStringValue(string key, string value)
            {
                dictionary.Add(key, value);
            }

            public void RemoveValue(string key)
            {
                dictionary.Remove(key);
            }

            public int Count
            {
                get
                {
                    return dictionary.Count;
                }
            }

            public double GetDoubleValue(string key)
            {
                return (double)getValue(key);
            }

            public System.Collections.IDictionaryEnumerator GetEnumerator()
            {
                return dictionary.GetEnumerator();
            }

            public int GetIntValue(string key)
            {
                return (int)getValue(key);
            }

            public object GetObject(string key)
            {
                return getValue(key);
            }

            public string GetStringValue(string key)
            {
                return (string)getValue(key);
            }

            private object getValue(string key)
            {
                object result;
                if (dictionary.TryGetValue(key, out result) && result != null)
                    return result;

                // Frame 1 is the getter that called getValue, so a miss is traced as, for example,
                // "GetIntValue: timeout".
                SystemTrace.WriteLine(new System.Diagnostics.StackFrame(1).GetMethod().Name + ": " + key);
                return null;
            }

            private Dictionary<string, object> dictionary = new Dictionary<string, object>();
        }

        private class ResultSink : IResultSink
        {
            public ResultSink(ITestListener testListener, int totalTests)
            {
                this.testListener = testListener;
                this.totalTests = totalTests;
            }

            /// <summary>
            /// An aggregation with at least one inner result is reported row by row; an aggregation
            /// without inner results, like any other message, is reported as a single entry.
            /// </summary>
            public void AddResult(TestMessage testMessage)
            {
                TestResultAggregation aggregation = testMessage as TestResultAggregation;
                if (aggregation != null)
                {
                    TestResult[] innerResults = aggregation.InnerResults;
                    if ((innerResults != null) && (innerResults.Length > 0))
                    {
                        addResults(innerResults);
                        return;
                    }
                }
                addResult(testMessage, null);
            }

            private void addResults(TestResult[] innerResults)
            {
                // The aggregate was counted as one test, so n rows add n-1: with a total of 5 and
                // three rows, the total becomes 7.
                totalTests += innerResults.Length - 1;
                int dataRow = 0;
                foreach (TestResult innerResult in innerResults)
                {
                    // The row index, starting at 0, is appended to the test's name in
                    // testFinished.
                    addResult(innerResult, dataRow);
                    dataRow++;
                }
            }

            private void addResult(TestMessage testMessage, object dataRow)
            {
                // An inner result that is itself an aggregation is expanded again through
                // AddResult, one call per inner result.
                TestResultAggregation aggregation = testMessage as TestResultAggregation;
                if (aggregation != null)
                {
                    TestResult[] innerResults = aggregation.InnerResults;
                    if ((innerResults != null) && (innerResults.Length > 0))
                    {
                        totalTests += innerResults.Length - 1;
                        foreach (TestResult innerResult in innerResults)
                        {
                            this.AddResult(innerResult);
                        }
                        return;
                    }
                }

                TestResult testResult = testMessage as TestResult;
                if (testResult != null)
                {
                    testFinished(testResult, dataRow);
                    return;
                }

                // Run-output messages only forward their stdout and stderr lines and produce no
                // test result.
                RunOutputTestResultMessage error = testMessage as RunOutputTestResultMessage;
                if (error != null)
                {
                    output(error);
                    return;
                }

                testListener.WriteLine("Unknown TestMessage: " + testMessage, Category.Warning);
            }

            private void output(RunOutputTestResultMessage runOutputTestResultMessage)
            {
                writeOutput(runOutputTestResultMessage.StdOut);
                writeError(runOutputTestResultMessage.StdErr);
            }

            private void testFinished(TestResult result, object dataRow)
            {
                writeOutput(result.StdOut);
                writeError(result.StdErr);

                // Data rows are shown as a suffix, so row 2 of MyTest is reported as "MyTest(2)".
                string name = result.Test.HumanReadableId;
                if (dataRow != null)
                    name += "(" + dataRow + ")";

                AlneRio.Framework.TestResult testResult = new AlneRio.Framework.TestResult();
                testResult.Name = name;
                testResult.TimeSpan = result.Duration;
                testResult.State = toTestState(result.Outcome);

                ITestElement testElement = result.Test;
                // A runnable test reports the adapter's error message and stack trace; a
                // non-runnable one reports the element's reason for being not runnable, without a
                // stack trace.
                if (testElement.IsRunnable)
                {
                    testResult.Message = result.ErrorMessage;
                    testResult.StackTrace = result.ErrorStackTrace;
                }
                else
                {
                    testResult.Message = testElement.ErrorMessageForNonRunnable;
                }

                if (result.Outcome == TestOutcome.Failed)
                {
                    ITestResultExtension testResultExtension = result as ITestResultExtension;
                    if (testResultExtension != null)
                    {
                        object extensionResult = testResultExtension.ExtensionResult;
                        if (extensionResult != null)
                        {
                            // The extension result is appended through string concatenation, so a
                            // null StackTrace leaves just the extension's text.
                            testResult.StackTrace += extensionResult;
                        }
                    }
                }

                // The total recorded here is the count at this moment, so a result reported after
                // a data-driven test can show a larger total than earlier ones.
                testResult.TotalTests = totalTests;
                testListener.TestFinished(testResult);
            }

            /// <summary>
            /// Failed and Error set IsFailure, which is never reset; Inconclusive, NotRunnable and
            /// any unknown outcome map to Ignored, and an unknown outcome also writes a warning.
            /// </summary>
            private TestState toTestState(TestOutcome testOutcome)
            {
                switch (testOutcome)
                {
                    case TestOutcome.Failed:
                    case TestOutcome.Error:
                        IsFailure = true;
                        return TestState.Failed;

                    case TestOutcome.Passed:
                        return TestState.Passed;

                    case TestOutcome.Inconclusive:
                    case TestOutcome.NotRunnable:
                        return TestState.Ignored;
                }

                testListener.WriteLine("Unknown TestOutcome: " + testOutcome, Category.Warning);
                return TestState.Ignored;
            }

            /// <summary>
            /// Each line goes out as its own listener entry in the Output category. A null string
            /// writes nothing, and so does an empty string, because its first ReadLine returns
            /// null.
            /// </summary>
            private void writeOutput(string stdOut)
            {
                if (stdOut != null)
                {
                    StringReader reader = new StringReader(stdOut);
                    while (true)
                    {
                        string line = reader.ReadLine();
                        if (line == null)
                            break;
                        testListener.WriteLine(line, Category.Output);
                    }
                }
            }

            /// <summary>
            /// Behaves like writeOutput, but each line goes to the Error category.
            /// </summary>
            private void writeError(string stdErr)
            {
                if (stdErr != null)
                {
                    StringReader reader = new StringReader(stdErr);
                    while (true)
                    {
                        string line = reader.ReadLine();
                        if (line == null)
                            break;
                        testListener.WriteLine(line, Category.Error);
                    }
                }
            }

            public bool IsFailure { get; private set; }
            private ITestListener testListener;
            private int totalTests;
        }
    }
}
