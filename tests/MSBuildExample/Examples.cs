/*
 * Adds throws on every run, because 2 + 2 gives 4, not 5.
 */
namespace MSBuildExample
{
	public class Examples
	{
		public void Adds()
		{
			int sum = 2 + 2;
			if (sum != 5)
				throw new System.Exception("Expected 2 + 2 to be 5, was " + sum);
		}
	}
}
