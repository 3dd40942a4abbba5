namespace Example
{
	/// <summary>The code under test.</summary>
	public class Calculator
	{
		public int Add(int a, int b)
		{
			return a + b;
		}

		public int Square(int x)
		{
			return x * x;
		}
	}
}
