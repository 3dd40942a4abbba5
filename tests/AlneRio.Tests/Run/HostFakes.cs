using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Xml;
using AlneRio.Services;
using AlneRio.TestRunner;
using AlneRio.TestRunner.Framework;

namespace AlneRio.Tests.Run
{
	/// <summary>An automation object of the IDE answering the calls named in its table, null otherwise.</summary>
	class Automation : RealProxy
	{
		readonly IDictionary<string, object> answers;

		Automation(Type type, IDictionary<string, object> answers) : base(type)
		{
			this.answers = answers;
		}

		public static T Of<T>(IDictionary<string, object> answers)
		{
			return (T)new Automation(typeof(T), answers).GetTransparentProxy();
		}

		public override IMessage Invoke(IMessage msg)
		{
			IMethodCallMessage call = (IMethodCallMessage)msg;
			object answer;
			answers.TryGetValue(call.MethodName, out answer);
			return new ReturnMessage(answer, null, 0, call.LogicalCallContext, call);
		}
	}

	/// <summary>The add-in's container: serves the services its components ask for.</summary>
	class AddInContainer : Container
	{
		public readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();

		public void AddService(IComponent component)
		{
			Services[component.GetType()] = component;
			Add(component);
		}

		/// <summary>Registers the ad-hoc runner under the key, for every assembly, as the README's setup script does.</summary>
		public static void RegisterAdHocRunner(string key)
		{
			using (Microsoft.Win32.RegistryKey runner = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key))
			{
				string bin = AppDomain.CurrentDomain.BaseDirectory;
				AlneRio.Configuration.TestRunnerInfo.Write(runner, new AlneRio.Configuration.TestRunnerInfo("Ad hoc", System.IO.Path.Combine(bin, "AlneRio.AdHoc.dll"), "AlneRio.AdHoc.TestRunner.AdHocTestRunner", AlneRio.Configuration.TestRunnerType.Resident, null, AlneRio.Configuration.TargetResolution.None, 100));
				runner.SetValue("TargetFrameworkAssemblyName", "*");
				runner.Flush();
			}
		}

		/// <summary>Registers AlneRio.MSTestRunner's TipUnitTestRunner under the key for assemblies that use MSTest's attributes, as the
		/// README's setup script does.</summary>
		public static void RegisterMSTestRunner(string key)
		{
			using (Microsoft.Win32.RegistryKey runner = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key))
			{
				runner.SetValue(null, "50");
				runner.SetValue("FriendlyName", "MSTest");
				runner.SetValue("AssemblyPath", System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlneRio.MSTestRunner.dll"));
				runner.SetValue("TypeName", "AlneRio.MSTestRunner.TipUnitTestRunner");
				runner.SetValue("TargetFrameworkAssemblyName", "Microsoft.VisualStudio.QualityTools.UnitTestFramework");
				runner.Flush();
			}
		}

		/// <summary>The services a run asks its site for, with the DTE, and the TestRunnersService made from the given
		/// <c>testRunner</c> elements, as the add-in's configuration gives them.</summary>
		public TestRunnersService AddRunServices(EnvDTE.DTE dte, string testRunnerElements)
		{
			Services[typeof(EnvDTE.DTE)] = dte;
			AddService(new ProcessManagerService());
			AddService(new AnyCpuService());
			AddService(new TypeMockService());
			TestRunnersService testRunners = new TestRunnersService();
			XmlDocument config = new XmlDocument();
			config.LoadXml("<service><testRunners>" + testRunnerElements + "</testRunners></service>");
			testRunners.Create(null, null, config.DocumentElement);
			AddService(testRunners);
			return testRunners;
		}

		protected override object GetService(Type service)
		{
			object answer;
			return Services.TryGetValue(service, out answer) ? answer : base.GetService(service);
		}
	}

	/// <summary>The add-in's listeners of a run, as remote callers reach them.</summary>
	class RunRecorder : MarshalByRefObject, ITestListener, ITraceListener
	{
		public readonly List<TestResultSummary> Summaries = new List<TestResultSummary>();
		public readonly List<string> Lines = new List<string>();

		public override object InitializeLifetimeService() { return null; }

		public void TestFinished(TestResultSummary summary) { lock (Summaries) Summaries.Add(summary); }
		public void Write(string text) { Write(text, null); }
		public void WriteLine(string text) { WriteLine(text, null); }
		public void Write(string text, string category) { lock (Lines) Lines.Add(category + ": " + text); }
		public void WriteLine(string text, string category) { Write(text, category); }
	}
}
