using System;

namespace Example
{
	/// <summary>Ad-hoc tests: public methods that throw when they fail, and a Main.</summary>
	public class CalculatorTests
	{
		public void AddsTwoNumbers()
		{
			int sum = new Calculator().Add(2, 3);
			if (sum != 5)
				throw new InvalidOperationException("2 + 3 gave " + sum);
		}

		public void SquaresANumber()
		{
			int square = new Calculator().Square(3);
			if (square != 6)
				throw new InvalidOperationException("Expected 3 squared to be 6, was " + square);
		}

		public static void Main()
		{
			Console.WriteLine("CalculatorTests.Main ran.");
		}

		/// <summary>A long test, run only when pointed at (to try Abort).</summary>
		public void TakesAMinute()
		{
			System.Threading.Thread.Sleep(60000);
		}
	}
}
