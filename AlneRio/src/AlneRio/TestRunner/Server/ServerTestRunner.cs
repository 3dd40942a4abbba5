/*
 * Runs the tests of one assembly inside the test process and unloads the domain it created
 * afterwards. Run builds the domain, stores the category filter there as domain data and creates
 * Worker in it. Worker sends the console to the add-in's trace listener and takes the first
 * candidate runner that reports tests. Results travel back through TestListener and Listeners,
 * which stays in this domain. Abort may arrive on another remoting call while Run blocks, and
 * reaches the resident runner or the running thread through the worker field.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using AlneRio.Configuration;
using AlneRio.Options;
using AlneRio.TestRunner.Framework;
using TortaTec.Xml.Documentation;
using FrameworkCategory = AlneRio.Framework.Category;
using FrameworkTestListener = AlneRio.Framework.ITestListener;
using FrameworkTestResult = AlneRio.Framework.TestResult;
using FrameworkTestRunner = AlneRio.Framework.ITestRunner;
using IResidentTestRunner = AlneRio.Framework.Resident.IResidentTestRunner;
using TestRunState = AlneRio.Framework.TestRunState;
using TestState = AlneRio.Framework.TestState;

namespace AlneRio.TestRunner.Server {
	/// <summary>
	/// Runs in the test process. Each run gets its own AppDomain whose base is the assembly's folder
	/// (its configuration file is testRunnerConfigPath, else the assembly's own .config), where the
	/// registered framework runners (AlneRioConfiguration) that suit the assembly (CandidateContext)
	/// are tried in priority order until one finds tests.
	/// </summary>
	public class ServerTestRunner : MarshalByRefObject, ITestRunner {
		readonly string testRunnerConfigPath;
		Worker worker;

		public ServerTestRunner(string testRunnerConfigPath) {
			this.testRunnerConfigPath = testRunnerConfigPath;
		}

		/// <summary>
		/// Remoting releases this object after 5 seconds without calls, and each call extends its
		/// lease to at least 5 seconds. The values can be set only while the lease is still in its
		/// initial state.
		/// </summary>
		public override object InitializeLifetimeService() {
			ILease lease = (ILease) base.InitializeLifetimeService();
			if (lease.CurrentState == LeaseState.Initial) {
				lease.InitialLeaseTime = TimeSpan.FromSeconds(5);
				lease.RenewOnCallTime = TimeSpan.FromSeconds(5);
				lease.SponsorshipTimeout = TimeSpan.FromSeconds(5);
			}
			return lease;
		}

		public TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath) {
			assemblyPath = Path.GetFullPath(assemblyPath);
			string directory = Path.GetDirectoryName(assemblyPath);
			// The current directory is process-wide, so tests that read relative paths see the
			// assembly's folder.
			Environment.CurrentDirectory = directory;

			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = directory;
			// A missing config file leaves the domain on its default configuration instead of
			// failing.
			string configPath = testRunnerConfigPath != null ? testRunnerConfigPath : assemblyPath + ".config";
			if (File.Exists(configPath))
				setup.ConfigurationFile = configPath;

			Listeners listeners = new Listeners(testListener, traceListener);
			AppDomain domain = AppDomain.CreateDomain("AlneRio.NET: " + Path.GetFileName(assemblyPath), null, setup);
			try {
				// The categories are stored before Worker is created, so they are in place before
				// any framework runner reads them.
				SetCategories(domain, new OptionPageProperties(OptionPageProperties.OptionsRegistryRoot));
				// Kept in the field so that Abort, called on another thread, can reach the worker
				// while this call blocks.
				worker = (Worker) domain.CreateInstanceFromAndUnwrap(typeof(Worker).Assembly.Location, typeof(Worker).FullName);
				return worker.Run(listeners, assemblyPath, testPath);
			} finally {
				worker = null;
				RemotingServices.Disconnect(listeners);
				AppDomain.Unload(domain);
			}
		}

		/// <summary>
		/// Copies the field first, so a Run that clears it between the check and the call can't
		/// cause a null reference.
		/// </summary>
		public void Abort() {
			Worker running = worker;
			if (running != null)
				running.Abort();
		}

		/// <summary>
		/// The add-in's listeners as the run's AppDomain reaches them: the remote proxies stay in
		/// this domain, which has the channel.
		/// </summary>
		internal class Listeners : MarshalByRefObject, ITestListener, ITraceListener {
			readonly ITestListener testListener;
			readonly ITraceListener traceListener;

			public Listeners(ITestListener testListener, ITraceListener traceListener) {
				this.testListener = testListener;
				this.traceListener = traceListener;
			}

			/// <summary>
			/// Null means the lease never expires; the object lives until Run disconnects it.
			/// </summary>
			public override object InitializeLifetimeService() {
				return null;
			}

			public void TestFinished(TestResultSummary summary) { testListener.TestFinished(summary); }
			public void Write(string text) { traceListener.Write(text); }
			public void WriteLine(string text) { traceListener.WriteLine(text); }
			public void Write(string text, string category) { traceListener.Write(text, category); }
			public void WriteLine(string text, string category) { traceListener.WriteLine(text, category); }
		}

		/// <summary>
		/// Chooses and runs the framework runners inside the run's AppDomain.
		/// </summary>
		internal class Worker : MarshalByRefObject {
			Thread thread;
			IResidentTestRunner residentTestRunner;

			/// <summary>
			/// Null lease: the worker lives until its domain is unloaded.
			/// </summary>
			public override object InitializeLifetimeService() {
				return null;
			}

			/// <summary>
			/// The current thread is recorded so Abort can abort it. Candidates without TypeName
			/// are skipped, and the first one whose run reports anything but NoTests decides the
			/// result. found separates having no candidate, which writes an error, from candidates
			/// that all found no tests, which return NoTests silently.
			/// </summary>
			public TestRunResult Run(Listeners listeners, string assemblyPath, string testPath) {
				TestListener testListener = new TestListener(listeners);
				thread = Thread.CurrentThread;
				Console.SetOut(new ListenerWriter(listeners, "OUTPUT"));
				Console.SetError(new ListenerWriter(listeners, "ERROR"));
				try {
					CandidateContext candidateContext = new CandidateContext(assemblyPath);
					bool found = false;
					foreach (TestRunnerInfo testRunnerInfo in new AlneRioConfiguration().TestRunners) {
						if (testRunnerInfo.TypeName == null || !candidateContext.IsCandidateTestRunner(testRunnerInfo))
							continue;
						found = true;
						testListener.TestRunnerName = testRunnerInfo.Name;
						TestRunState state = Run(testRunnerInfo, testListener, assemblyPath, testPath);
						if (state != TestRunState.NoTests)
							return ToTestRunResult(state, testRunnerInfo.Name, testListener.TotalTests);
					}
					if (!found)
						listeners.WriteLine("Couldn't find a test runner for '" + Path.GetFileName(assemblyPath) + "'.", "ERROR");
					return ToTestRunResult(TestRunState.NoTests, null, testListener.TotalTests);
				} catch (ThreadAbortException) {
					Thread.ResetAbort();
					return ToTestRunResult(TestRunState.Error, null, testListener.TotalTests);
				} catch (Exception ex) {
					listeners.WriteLine(ex.Message, "ERROR");
					return ToTestRunResult(TestRunState.Error, null, testListener.TotalTests);
				} finally {
					// Flushing sends out any unterminated console line; clearing thread and
					// residentTestRunner makes a later Abort do nothing.
					Console.Out.Flush();
					Console.Error.Flush();
					thread = null;
					residentTestRunner = null;
				}
			}

			TestRunState Run(TestRunnerInfo testRunnerInfo, FrameworkTestListener testListener, string assemblyPath, string testPath) {
				// Path.Combine keeps AssemblyFullPath as it is when it is rooted, and otherwise
				// resolves it against this assembly's folder. GetType throws for a missing type,
				// and CreateInstance accepts a non-public constructor. A resident runner is stored
				// so Abort can call its own Abort; any other runner gets the loaded test assembly.
				string runnerPath = Path.Combine(Path.GetDirectoryName(typeof(Worker).Assembly.Location), testRunnerInfo.AssemblyFullPath);
				Type runnerType = Assembly.LoadFrom(runnerPath).GetType(testRunnerInfo.TypeName, true);
				object runner = Activator.CreateInstance(runnerType, true);
				if (testRunnerInfo.TestRunnerType == TestRunnerType.Resident) {
					residentTestRunner = (IResidentTestRunner) runner;
					return residentTestRunner.Run(testListener, assemblyPath, testPath);
				}
				return RunFramework((FrameworkTestRunner) runner, testListener, Assembly.LoadFrom(assemblyPath), testPath);
			}

			/// <summary>
			/// A resident runner is asked to stop; only without one is the run's thread aborted,
			/// which Run catches.
			/// </summary>
			public void Abort() {
				IResidentTestRunner resident = residentTestRunner;
				if (resident != null) {
					resident.Abort();
					return;
				}
				Thread running = thread;
				if (running != null)
					running.Abort();
			}
		}

		/// <summary>
		/// The General options' categories ("a, b" or "a; b"), included or excluded as CategoriesFilter says, handed to
		/// the framework runners as the AppDomain data IncludeCategories/ExcludeCategories (string[]).
		/// </summary>
		static void SetCategories(AppDomain domain, OptionPageProperties options) {
			// For Categories "a; b,,c", Split drops the empty entry and Trim gives {"a","b","c"}.
			// Filter "include" sets IncludeCategories and clears ExcludeCategories, "exclude" does
			// the reverse, and any other filter or null Categories clears both.
			string[] categories = options.Categories == null ? null : Array.ConvertAll(options.Categories.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries), category => category.Trim());
			domain.SetData("IncludeCategories", options.CategoriesFilter == "include" ? categories : null);
			domain.SetData("ExcludeCategories", options.CategoriesFilter == "exclude" ? categories : null);
		}

		/// <summary>
		/// The cref chooses the run: none, the assembly; "N:", the namespace; else the member.
		/// </summary>
		public static TestRunState RunFramework(FrameworkTestRunner testRunner, FrameworkTestListener testListener, Assembly assembly, string testPath) {
			if (testPath == null)
				return testRunner.RunAssembly(testListener, assembly);
			// "N:Foo.Bar" runs namespace Foo.Bar; a cref such as "T:Foo.Bar.Baz" is first resolved
			// to a member.
			if (testPath.StartsWith("N:"))
				return testRunner.RunNamespace(testListener, assembly, testPath.Substring(2));
			return testRunner.RunMember(testListener, assembly, MemberInfoUtilities.FindMemberInfo(assembly, testPath));
		}

		public static TestRunResult ToTestRunResult(TestRunState state, string testRunnerName, int totalTests) {
			TestRunResult result = new TestRunResult();
			// NoTests sets all three flags false, and Error counts as a failure. A state other
			// than NoTests, Success, Failure and Error is executed but neither success nor
			// failure.
			result.IsExecuted = state != TestRunState.NoTests;
			result.IsSuccess = state == TestRunState.Success;
			result.IsFailure = state == TestRunState.Failure || state == TestRunState.Error;
			result.TestRunner = testRunnerName;
			result.TotalTests = totalTests;
			return result;
		}

		public static TestResultSummary ToTestResultSummary(FrameworkTestResult result) {
			TestResultSummary summary = new TestResultSummary();
			summary.Name = result.Name;
			summary.Message = result.Message;
			summary.StackTrace = result.StackTrace;
			summary.TestRunner = result.TestRunnerName;
			summary.TimeSpan = result.TimeSpan;
			summary.TotalTests = result.TotalTests;
			// Ignored is the only state reported as not executed; a state other than Passed,
			// Failed and Ignored is executed with neither flag set.
			summary.IsExecuted = result.State != TestState.Ignored;
			summary.IsSuccess = result.State == TestState.Passed;
			summary.IsFailure = result.State == TestState.Failed;
			return summary;
		}

		public static string ToCategory(FrameworkCategory category) {
			switch (category) {
				case FrameworkCategory.Info: return "INFO";
				case FrameworkCategory.Warning: return "WARNING";
				case FrameworkCategory.Error: return "ERROR";
				case FrameworkCategory.Output: return "OUTPUT";
				// Categories other than the four named map to "DEBUG".
				default: return "DEBUG";
			}
		}

		/// <summary>
		/// The tests' console, written to the add-in's trace listener line by line.
		/// </summary>
		class ListenerWriter : TextWriter {
			readonly Listeners listeners;
			readonly string category;
			readonly StringBuilder line = new StringBuilder();

			public ListenerWriter(Listeners listeners, string category) {
				this.listeners = listeners;
				this.category = category;
			}

			public override Encoding Encoding {
				get { return Encoding.UTF8; }
			}

			/// <summary>
			/// Only Write(char) is overridden, so TextWriter's other Write overloads arrive here
			/// one character at a time. For "ab\r\n", "ab\r" is buffered, and the '\n' sends "ab"
			/// as one line.
			/// </summary>
			public override void Write(char value) {
				if (value == '\n') {
					listeners.WriteLine(line.ToString().TrimEnd('\r'), category);
					line.Length = 0;
				} else {
					line.Append(value);
				}
			}

			/// <summary>
			/// A partial line, such as "x" written without a newline, is sent as a line of its own.
			/// </summary>
			public override void Flush() {
				if (line.Length > 0)
					Write('\n');
			}
		}

		/// <summary>
		/// A framework runner's listener, reporting to the add-in's.
		/// </summary>
		class TestListener : FrameworkTestListener {
			readonly Listeners listeners;
			public int TotalTests;
			public string TestRunnerName;
			int finished;

			public TestListener(Listeners listeners) {
				this.listeners = listeners;
			}

			public void WriteLine(string text, FrameworkCategory category) {
				listeners.WriteLine(text, ToCategory(category));
			}

			public void TestFinished(FrameworkTestResult result) {
				// A result's TotalTests is the run's total so far (MSTest's runner) or 1 (one test per result).
				TotalTests = Math.Max(++finished, result.TotalTests);
				TestResultSummary summary = ToTestResultSummary(result);
				// A result without a runner name takes the name Worker set for the current
				// candidate.
				if (summary.TestRunner == null)
					summary.TestRunner = TestRunnerName;
				listeners.TestFinished(summary);
			}

			public void TestResultsUrl(string url) {
				listeners.WriteLine(url, "INFO");
			}
		}
	}
}
