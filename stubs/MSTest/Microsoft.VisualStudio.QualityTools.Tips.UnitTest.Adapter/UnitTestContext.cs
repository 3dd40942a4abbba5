// Stand-in for MSTest's unit test adapter (Microsoft.VisualStudio.QualityTools.Tips.UnitTest.Adapter): the TestContext a test class is given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using Microsoft.VisualStudio.TestTools.Execution;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace Microsoft.VisualStudio.TestTools.TestTypes.Unit
{
	/// <summary>
	/// The context of one test (or one data row of it): its name, properties and directories, the current
	/// data row, and WriteLine into the test's captured output.
	/// </summary>
	internal class UnitTestContext : TestContext
	{
		private readonly Hashtable properties = new Hashtable();
		private readonly DataRow dataRow;
		private readonly TextWriter output;
		private readonly Dictionary<string, Stopwatch> timers = new Dictionary<string, Stopwatch>();

		public UnitTestContext(UnitTestElement element, ITestContext testContext, DataRow dataRow, TextWriter output)
		{
			this.dataRow = dataRow;
			this.output = output;
			foreach (KeyValuePair<string, object> property in testContext.Properties)
				properties[property.Key] = property.Value;
			foreach (DictionaryEntry property in element.Properties)
				properties[property.Key] = property.Value;
			properties["TestName"] = element.TestMethod.Name;
			properties["FullyQualifiedTestClassName"] = element.TestMethod.FullClassName;
			Outcome = UnitTestOutcome.InProgress;
		}

		internal UnitTestOutcome Outcome { get; set; }

		public override IDictionary Properties
		{
			get { return properties; }
		}

		public override DataRow DataRow
		{
			get { return dataRow; }
		}

		/// <summary>Data rows come from files here, with no connection behind them.</summary>
		public override DbConnection DataConnection
		{
			get { return null; }
		}

		public override string TestName
		{
			get { return (string)properties["TestName"]; }
		}

		public override string FullyQualifiedTestClassName
		{
			get { return (string)properties["FullyQualifiedTestClassName"]; }
		}

		public override UnitTestOutcome CurrentTestOutcome
		{
			get { return Outcome; }
		}

		public override string TestDeploymentDir
		{
			get { return (string)properties["TestDeploymentDir"]; }
		}

		public override string DeploymentDirectory
		{
			get { return (string)properties["DeploymentDirectory"]; }
		}

		public override void WriteLine(string format, params object[] args)
		{
			output.WriteLine(args == null || args.Length == 0 ? format : string.Format(format, args));
		}

		/// <summary>
		/// This stub only writes the file name to the test's output, while MSTest's
		/// TestContext.AddResultFile attaches the file to the test result.
		/// </summary>
		public override void AddResultFile(string fileName)
		{
			output.WriteLine("Result file: " + fileName);
		}

		public override void BeginTimer(string timerName)
		{
			timers[timerName] = Stopwatch.StartNew();
		}

		public override void EndTimer(string timerName)
		{
			Stopwatch stopwatch;
			if (!timers.TryGetValue(timerName, out stopwatch))
				throw new ArgumentException("No timer named '" + timerName + "' was begun.", "timerName");
			timers.Remove(timerName);
			output.WriteLine("Timer '{0}': {1} ms", timerName, stopwatch.ElapsedMilliseconds);
		}
	}
}
