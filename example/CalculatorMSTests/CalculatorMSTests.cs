using System;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace Example.MSTests
{
	/// <summary>MSTest tests: a passing one with output, a failing one and an ignored one.</summary>
	[TestClass]
	public class CalculatorMSTests
	{
		[TestMethod, TestCategory("Fast")]
		public void AddsTwoNumbers()
		{
			Console.WriteLine("2 + 3 = " + new Calculator().Add(2, 3));
			Assert.AreEqual(5, new Calculator().Add(2, 3));
		}

		[TestMethod]
		public void SquaresANumber()
		{
			Assert.AreEqual(6, new Calculator().Square(3), "3 squared");
		}

		[TestMethod, Ignore]
		public void DividesByZero()
		{
		}
	}
}
