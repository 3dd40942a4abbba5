/*
 * Each lifecycle hook prints a line, so the runner's captured output shows which hooks ran and in
 * what order. TestContext supplies the test name, the outcome and the class name. First writes
 * through TestContext and Second fails.
 */
using System;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace MSTestExample.Lifecycle
{
	[TestClass]
	public class Lifecycle
	{
		public TestContext TestContext { get; set; }

		/// <summary>
		/// A ClassInitialize method must be static and take the TestContext.
		/// </summary>
		[ClassInitialize]
		public static void ClassInitialize(TestContext context)
		{
			Console.WriteLine("ClassInitialize");
		}

		[ClassCleanup]
		public static void ClassCleanup()
		{
			Console.WriteLine("ClassCleanup");
		}

		[TestInitialize]
		public void TestInitialize()
		{
			// TestName is the name of the test about to run.
			Console.WriteLine("TestInitialize " + TestContext.TestName);
		}

		[TestCleanup]
		public void TestCleanup()
		{
			// CurrentTestOutcome lets the output show Second's failure and First's pass.
			Console.WriteLine("TestCleanup " + TestContext.CurrentTestOutcome);
		}

		[TestMethod]
		public void First()
		{
			// This line goes through TestContext rather than Console, so the runner captures it
			// separately.
			TestContext.WriteLine("First in {0}", TestContext.FullyQualifiedTestClassName);
		}

		[TestMethod]
		public void Second()
		{
			// Assert.Fail gives the Failed outcome with the message "second fails".
			Assert.Fail("second fails");
		}
	}
}
