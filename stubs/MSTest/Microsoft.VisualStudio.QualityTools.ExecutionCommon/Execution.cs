// Stand-in for MSTest's engine (Microsoft.VisualStudio.QualityTools.ExecutionCommon): only the members AlneRio.MSTestRunner calls.
using System.Collections;
using System.Collections.Generic;
using Microsoft.VisualStudio.TestTools.Common;

namespace Microsoft.VisualStudio.TestTools.Execution
{
	/// <summary>What an adapter is given for a whole run.</summary>
	public interface IRunContext
	{
		IExecutionRunConfiguration RunConfig { get; }
		IResultSink ResultSink { get; }
		IContextAccessor RunContextVariables { get; }
	}

	public interface IExecutionRunConfiguration
	{
		ITestElement[] TestElements { get; }
		TestRun TestRun { get; }
	}

	/// <summary>Where an adapter reports results and output.</summary>
	public interface IResultSink
	{
		void AddResult(TestMessage testMessage);
	}

	/// <summary>What an adapter is given for one test.</summary>
	public interface ITestContext
	{
		IDictionary<string, object> Properties { get; }
		IResultSink ResultSink { get; }
		IContextAccessor RunContextVariables { get; }
		IContextAccessor TestContextVariables { get; }
	}

	/// <summary>Named values shared during a run or a test.</summary>
	public interface IContextAccessor
	{
		void AddDoubleValue(string key, double value);
		void AddIntValue(string key, int value);
		void AddObject(string key, object value);
		void AddStringValue(string key, string value);
		void RemoveValue(string key);
		int Count { get; }
		double GetDoubleValue(string key);
		IDictionaryEnumerator GetEnumerator();
		int GetIntValue(string key);
		object GetObject(string key);
		string GetStringValue(string key);
	}
}
