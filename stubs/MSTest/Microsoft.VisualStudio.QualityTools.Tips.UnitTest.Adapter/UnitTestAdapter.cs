// Stand-in for MSTest's unit test adapter (Microsoft.VisualStudio.QualityTools.Tips.UnitTest.Adapter): only the members AlneRio.MSTestRunner calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.VisualStudio.TestTools.Common;
using Microsoft.VisualStudio.TestTools.Execution;
using Microsoft.VisualStudio.TestTools.TestAdapter;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using TestResult = Microsoft.VisualStudio.TestTools.Common.TestResult;

namespace Microsoft.VisualStudio.TestTools.TestTypes.Unit
{
	/// <summary>
	/// Runs unit tests in this process: for each UnitTestElement it runs the assembly's and the class's
	/// initialize method once, then TestInitialize, the test method and TestCleanup on a new instance
	/// (once per data row when the element has a data source), captures stdout and stderr and reports a
	/// TestResult to the run's result sink. The cleanup methods of the assembly and the classes run
	/// when the run is finishing.
	/// </summary>
	public class UnitTestAdapter : ITestAdapter
	{
		private class Fixture
		{
			public string Kind;
			public MethodInfo Initialize;
			public MethodInfo Cleanup;
			public Exception InitializeException;
		}

		private IRunContext runContext;
		private readonly Dictionary<object, Fixture> fixtures = new Dictionary<object, Fixture>();
		private readonly List<Fixture> initialized = new List<Fixture>();

		public void Initialize(IRunContext runContext)
		{
			this.runContext = runContext;
		}

		public void Run(ITestElement testElement, ITestContext testContext)
		{
			IResultSink resultSink = runContext != null ? runContext.ResultSink : testContext.ResultSink;
			resultSink.AddResult(run((UnitTestElement)testElement, testContext));
		}

		public void PreTestRunFinished(IRunContext runContext)
		{
			StringWriter stdOut = new StringWriter();
			StringWriter stdErr = new StringWriter();
			TextWriter oldOut = Console.Out;
			TextWriter oldErr = Console.Error;
			Console.SetOut(stdOut);
			Console.SetError(stdErr);
			try
			{
				for (int index = initialized.Count - 1; index >= 0; index--)
				{
					Fixture fixture = initialized[index];
					if (fixture.Cleanup == null || fixture.InitializeException != null)
						continue;
					try
					{
						fixture.Cleanup.Invoke(null, null);
					}
					catch (TargetInvocationException e)
					{
						Exception inner = e.InnerException;
						stdErr.WriteLine("{0} Cleanup method {1}.{2} failed. Error: {3}: {4}", fixture.Kind, fixture.Cleanup.DeclaringType.FullName, fixture.Cleanup.Name, inner.GetType().FullName, inner.Message);
					}
				}
			}
			finally
			{
				Console.SetOut(oldOut);
				Console.SetError(oldErr);
				initialized.Clear();
			}

			if (stdOut.GetStringBuilder().Length > 0 || stdErr.GetStringBuilder().Length > 0)
			{
				RunOutputTestResultMessage message = new RunOutputTestResultMessage();
				message.StdOut = stdOut.ToString();
				message.StdErr = stdErr.ToString();
				runContext.ResultSink.AddResult(message);
			}
		}

		public void Cleanup()
		{
			fixtures.Clear();
			initialized.Clear();
			runContext = null;
		}

		private TestResult run(UnitTestElement element, ITestContext testContext)
		{
			if (!element.IsRunnable)
				return createResult(element, TestOutcome.NotRunnable, null, null);

			TestMethod testMethod = element.TestMethod;
			Type type;
			MethodInfo method;
			try
			{
				// The assembly is loaded into the current AppDomain in this stub, whereas MSTest
				// runs unit tests in a separate AppDomain unless that is turned off.
				Assembly assembly = Assembly.LoadFrom(element.CodeBase ?? element.Storage);
				type = assembly.GetType(testMethod.FullClassName, true);
				method = findTestMethod(type, testMethod.Name);
			}
			catch (Exception e)
			{
				return createResult(element, TestOutcome.Error, string.Format("Test method {0} could not be loaded: {1}: {2}", element.HumanReadableId, e.GetType().FullName, e.Message), e.StackTrace);
			}

			if (String.IsNullOrEmpty(element.DataProviderName) && String.IsNullOrEmpty(element.DataConnectionString) && String.IsNullOrEmpty(element.DataSourceSettingName))
				return runOnce(element, type, method, testContext, null);

			DataTable table;
			try
			{
				// MSTest also reads OLE DB, ODBC and SQL Server sources and settings from the
				// configuration file, but the reader here takes only CSV and XML files.
				table = DataSourceReader.Read(element, deploymentDirectory(testContext, element));
			}
			catch (Exception e)
			{
				return createResult(element, TestOutcome.Failed, string.Format("The data source of test method {0} could not be read: {1}: {2}", element.HumanReadableId, e.GetType().FullName, e.Message), e.StackTrace);
			}

			List<DataRow> rows = new List<DataRow>();
			foreach (DataRow row in table.Rows)
				rows.Add(row);
			if (element.DataAccessMethod == (int)DataAccessMethod.Random)
				shuffle(rows);

			TestResultAggregation aggregation = new TestResultAggregation();
			aggregation.Test = element;
			aggregation.Outcome = TestOutcome.Passed;
			List<TestResult> innerResults = new List<TestResult>();
			foreach (DataRow row in rows)
			{
				TestResult innerResult = runOnce(element, type, method, testContext, row);
				innerResults.Add(innerResult);
				aggregation.Duration += innerResult.Duration;
				if (innerResult.Outcome != TestOutcome.Passed && aggregation.Outcome != TestOutcome.Failed)
					aggregation.Outcome = innerResult.Outcome;
			}
			aggregation.InnerResults = innerResults.ToArray();
			return aggregation;
		}

		private TestResult runOnce(UnitTestElement element, Type type, MethodInfo method, ITestContext testContext, DataRow dataRow)
		{
			StringWriter stdOut = new StringWriter();
			StringWriter stdErr = new StringWriter();
			UnitTestContext context = new UnitTestContext(element, testContext, dataRow, stdOut);
			TestResult result;
			TextWriter oldOut = Console.Out;
			TextWriter oldErr = Console.Error;
			Stopwatch stopwatch = Stopwatch.StartNew();
			Console.SetOut(stdOut);
			Console.SetError(stdErr);
			try
			{
				Fixture fixture = initialize(type.Assembly, "Assembly", context);
				if (fixture.InitializeException == null)
					fixture = initialize(type, "Class", context);

				if (fixture.InitializeException != null)
				{
					Exception e = fixture.InitializeException;
					result = createResult(element, TestOutcome.Failed, string.Format("{0} Initialization method {1}.{2} threw exception. {3}: {4}.", fixture.Kind, fixture.Initialize.DeclaringType.FullName, fixture.Initialize.Name, e.GetType().FullName, e.Message), e.StackTrace);
				}
				else
				{
					result = runTest(element, type, method, context);
				}
			}
			finally
			{
				Console.SetOut(oldOut);
				Console.SetError(oldErr);
			}
			result.Duration = stopwatch.Elapsed;
			result.StdOut = stdOut.ToString();
			result.StdErr = stdErr.ToString();
			return result;
		}

		private TestResult runTest(UnitTestElement element, Type type, MethodInfo method, UnitTestContext context)
		{
			object instance = null;
			if (!method.IsStatic)
			{
				try
				{
					instance = Activator.CreateInstance(type);
				}
				catch (Exception e)
				{
					Exception inner = unwrap(e);
					return createResult(element, TestOutcome.Failed, string.Format("Unable to create instance of class {0}. Error: {1}: {2}.", type.FullName, inner.GetType().FullName, inner.Message), inner.StackTrace);
				}
				PropertyInfo contextProperty = type.GetProperty("TestContext", BindingFlags.Instance | BindingFlags.Public);
				if (contextProperty != null && contextProperty.CanWrite && contextProperty.PropertyType.IsAssignableFrom(typeof(UnitTestContext)))
					contextProperty.SetValue(instance, context, null);
			}

			TestResult result = null;
			foreach (MethodInfo initializeMethod in findInstanceMethods(type, typeof(TestInitializeAttribute)))
			{
				Exception e = invoke(initializeMethod, instance);
				if (e != null)
				{
					result = createResult(element, TestOutcome.Failed, string.Format("Initialization method {0}.{1} threw exception. {2}: {3}.", type.FullName, initializeMethod.Name, e.GetType().FullName, e.Message), e.StackTrace);
					break;
				}
			}

			if (result == null)
			{
				context.Outcome = UnitTestOutcome.InProgress;
				// The test method runs on this thread with no time limit, unlike MSTest, which
				// stops a test that exceeds its Timeout.
				Exception e = invoke(method, instance);
				result = evaluate(element, method, e);
			}
			context.Outcome = toUnitTestOutcome(result.Outcome);

			List<MethodInfo> cleanupMethods = findInstanceMethods(type, typeof(TestCleanupAttribute));
			cleanupMethods.Reverse();
			foreach (MethodInfo cleanupMethod in cleanupMethods)
			{
				Exception e = invoke(cleanupMethod, instance);
				if (e != null)
				{
					string message = string.Format("Cleanup method {0}.{1} threw exception. {2}: {3}.", type.FullName, cleanupMethod.Name, e.GetType().FullName, e.Message);
					if (result.Outcome == TestOutcome.Passed)
						result = createResult(element, TestOutcome.Failed, message, e.StackTrace);
					else
						result.ErrorMessage += Environment.NewLine + message;
				}
			}

			IDisposable disposable = instance as IDisposable;
			if (disposable != null)
				disposable.Dispose();
			return result;
		}

		private static TestResult evaluate(UnitTestElement element, MethodInfo method, Exception e)
		{
			string id = element.HumanReadableId;
			TestMethod testMethod = element.TestMethod;
			if (testMethod.ExpectedException != null)
			{
				string expectedName = testMethod.ExpectedException.Split(',')[0];
				if (e == null)
					return createResult(element, TestOutcome.Failed, string.Format("Test method {0} did not throw expected exception {1}.", id, expectedName), null);

				if (isExpected(e, method, testMethod.ExpectedException))
				{
					if (testMethod.ExpectedExceptionMessage == null || testMethod.ExpectedExceptionMessage == e.Message)
						return createResult(element, TestOutcome.Passed, null, null);
					return createResult(element, TestOutcome.Failed, string.Format("Test method {0} threw exception {1} with message '{2}', but the message '{3}' was expected.", id, e.GetType().FullName, e.Message, testMethod.ExpectedExceptionMessage), e.StackTrace);
				}

				if (!(e is UnitTestAssertException))
					return createResult(element, TestOutcome.Failed, string.Format("Test method {0} threw exception {1}, but exception {2} was expected. Exception message: {1}: {3}", id, e.GetType().FullName, expectedName, e.Message), e.StackTrace);
			}

			if (e == null)
				return createResult(element, TestOutcome.Passed, null, null);
			if (e is AssertInconclusiveException)
				return createResult(element, TestOutcome.Inconclusive, e.Message, e.StackTrace);
			if (e is UnitTestAssertException)
				return createResult(element, TestOutcome.Failed, e.Message, e.StackTrace);
			return createResult(element, TestOutcome.Failed, string.Format("Test method {0} threw exception: {1}: {2}", id, e.GetType().FullName, e.Message), e.StackTrace);
		}

		private static bool isExpected(Exception e, MethodInfo method, string expectedException)
		{
			Type thrownType = e.GetType();
			if (thrownType.AssemblyQualifiedName == expectedException)
				return true;

			ExpectedExceptionAttribute attribute = (ExpectedExceptionAttribute)Attribute.GetCustomAttribute(method, typeof(ExpectedExceptionAttribute), false);
			if (attribute == null || !attribute.AllowDerivedTypes)
				return false;
			for (Type type = thrownType.BaseType; type != null; type = type.BaseType)
			{
				if (type.AssemblyQualifiedName == expectedException)
					return true;
			}
			return false;
		}

		private Fixture initialize(object key, string kind, UnitTestContext context)
		{
			Fixture fixture;
			if (fixtures.TryGetValue(key, out fixture))
				return fixture;

			fixture = new Fixture();
			fixture.Kind = kind;
			if (key is Type)
			{
				Type type = (Type)key;
				fixture.Initialize = findStaticMethod(type, typeof(ClassInitializeAttribute));
				fixture.Cleanup = findStaticMethod(type, typeof(ClassCleanupAttribute));
			}
			else
			{
				foreach (Type type in ((Assembly)key).GetExportedTypes())
				{
					if (fixture.Initialize == null)
						fixture.Initialize = findStaticMethod(type, typeof(AssemblyInitializeAttribute));
					if (fixture.Cleanup == null)
						fixture.Cleanup = findStaticMethod(type, typeof(AssemblyCleanupAttribute));
				}
			}
			fixtures.Add(key, fixture);
			initialized.Add(fixture);

			if (fixture.Initialize != null)
			{
				// An initializer with no parameters is invoked here with no arguments, but MSTest
				// requires AssemblyInitialize and ClassInitialize methods to take one TestContext
				// and reports other signatures as errors.
				object[] arguments = fixture.Initialize.GetParameters().Length == 1 ? new object[] { context } : null;
				fixture.InitializeException = invoke(fixture.Initialize, null, arguments);
			}
			return fixture;
		}

		private static MethodInfo findTestMethod(Type type, string name)
		{
			foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
			{
				if (method.Name == name && method.GetParameters().Length == 0)
					return method;
			}
			throw new MissingMethodException(type.FullName, name);
		}

		private static MethodInfo findStaticMethod(Type type, Type attributeType)
		{
			foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly))
			{
				if (method.IsDefined(attributeType, false))
					return method;
			}
			return null;
		}

		/// <summary>The methods with the attribute, base classes' first.</summary>
		private static List<MethodInfo> findInstanceMethods(Type type, Type attributeType)
		{
			List<MethodInfo> result = new List<MethodInfo>();
			for (; type != null && type != typeof(object); type = type.BaseType)
			{
				foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
				{
					if (method.IsDefined(attributeType, false))
						result.Insert(0, method);
				}
			}
			return result;
		}

		private static Exception invoke(MethodInfo method, object instance)
		{
			return invoke(method, instance, null);
		}

		private static Exception invoke(MethodInfo method, object instance, object[] arguments)
		{
			try
			{
				method.Invoke(method.IsStatic ? null : instance, arguments);
				return null;
			}
			catch (Exception e)
			{
				return unwrap(e);
			}
		}

		private static Exception unwrap(Exception e)
		{
			TargetInvocationException invocationException = e as TargetInvocationException;
			if (invocationException != null && invocationException.InnerException != null)
				return invocationException.InnerException;
			return e;
		}

		private static TestResult createResult(UnitTestElement element, TestOutcome outcome, string errorMessage, string errorStackTrace)
		{
			TestResult result = new TestResult();
			result.Test = element;
			result.Outcome = outcome;
			result.ErrorMessage = errorMessage;
			result.ErrorStackTrace = errorStackTrace;
			return result;
		}

		private static UnitTestOutcome toUnitTestOutcome(TestOutcome outcome)
		{
			switch (outcome)
			{
				case TestOutcome.Passed:
					return UnitTestOutcome.Passed;
				case TestOutcome.Failed:
					return UnitTestOutcome.Failed;
				case TestOutcome.Inconclusive:
					return UnitTestOutcome.Inconclusive;
			}
			return UnitTestOutcome.Error;
		}

		private static string deploymentDirectory(ITestContext testContext, UnitTestElement element)
		{
			object directory;
			if (testContext.Properties.TryGetValue("TestDeploymentDir", out directory) && directory != null)
				return (string)directory;
			return Path.GetDirectoryName(element.CodeBase ?? element.Storage);
		}

		private static void shuffle(List<DataRow> rows)
		{
			Random random = new Random();
			for (int index = rows.Count - 1; index > 0; index--)
			{
				int other = random.Next(index + 1);
				DataRow row = rows[index];
				rows[index] = rows[other];
				rows[other] = row;
			}
		}
	}
}
