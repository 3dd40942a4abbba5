/*
 * Abstract context handed to tests, offering result files, named timers, formatted output, a data
 * connection and row, and a property bag.
 */
using System.Data.Common;
using System.Data;
using System.Collections;

namespace AlneRio.UnitTesting.Frameworks.VSTT
{
	public abstract class TestContext
	{
		public abstract void AddResultFile(string fileName);
		public abstract void BeginTimer(string timerName);
		public abstract void EndTimer(string timerName);
		public abstract void WriteLine(string format, params object[] args);

		public abstract DbConnection DataConnection
		{
			get;
		}

		public abstract DataRow DataRow
		{
			get;
		}

		public abstract IDictionary Properties
		{
			get;
		}
	}
}
