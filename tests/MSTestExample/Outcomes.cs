/*
 * Each method produces a different MSTest outcome. They cover passing with output on both streams,
 * a failed assertion, an unexpected exception and being ignored. They also cover inconclusive, an
 * expected exception thrown, not thrown or of another type, and a deployment item that doesn't
 * exist.
 */
using System;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace MSTestExample
{
	[TestClass]
	public class Outcomes
	{
		[TestMethod]
		public void Passes()
		{
			Console.WriteLine("out of Passes");
			// Writing to both streams shows how standard output and standard error are captured
			// for a passing test.
			Console.Error.WriteLine("err of Passes");
		}

		[TestMethod]
		public void Fails()
		{
			// The two values differ, so the assertion fails.
			Assert.AreEqual(1, 2);
		}

		[TestMethod]
		public void Throws()
		{
			throw new InvalidOperationException("boom");
		}

		/// <summary>
		/// Ignore keeps the method from running at all.
		/// </summary>
		[TestMethod, Ignore]
		public void Ignored()
		{
		}

		[TestMethod]
		public void Inconclusive()
		{
			// Assert.Inconclusive ends the test as neither passed nor failed.
			Assert.Inconclusive("later");
		}

		/// <summary>
		/// The thrown type matches ExpectedException, so this test passes.
		/// </summary>
		[TestMethod, ExpectedException(typeof(ArgumentException))]
		public void ThrowsExpected()
		{
			throw new ArgumentException("expected");
		}

		/// <summary>
		/// Nothing is thrown, so the expected exception is missing and the test fails.
		/// </summary>
		[TestMethod, ExpectedException(typeof(ArgumentException))]
		public void DoesNotThrowExpected()
		{
		}

		/// <summary>
		/// InvalidOperationException isn't the expected ArgumentException, so the test fails.
		/// </summary>
		[TestMethod, ExpectedException(typeof(ArgumentException))]
		public void ThrowsOther()
		{
			throw new InvalidOperationException("other");
		}

		/// <summary>
		/// Missing.txt names a deployment item that doesn't exist.
		/// </summary>
		[TestMethod, DeploymentItem("Missing.txt")]
		public void NeedsMissingFile()
		{
		}
	}
}
