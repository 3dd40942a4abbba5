/*
 * Context this runner hands to tests: properties are kept in a Hashtable and WriteLine goes to the
 * console.
 */
using System;
using System.Data.Common;
using System.Data;
using System.Collections;

namespace AlneRio.UnitTesting.Frameworks.VSTT
{
	public class AlneRioTestContext : TestContext
	{
		/// <summary>
		/// Lives as long as the context, which TestClass shares across its tests, so values persist
		/// from one test to the next.
		/// </summary>
		private IDictionary properties = new Hashtable();

		public override void AddResultFile(string fileName)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override void BeginTimer(string timerName)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override DbConnection DataConnection
		{
			get {throw new Exception("The method or operation is not implemented.");}
		}

		public override DataRow DataRow
		{
			get {throw new Exception("The method or operation is not implemented.");}
		}

		public override void EndTimer(string timerName)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override IDictionary Properties
		{
			get { return properties; }
		}

		public override void WriteLine(string format, params object[] args)
		{
			// Uses composite formatting, so placeholders in format must match the supplied args.
			Console.WriteLine( format, args );
		}
	}
}
