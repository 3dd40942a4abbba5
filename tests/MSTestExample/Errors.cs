using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace MSTestExample.Errors
{
	// A test method that takes an argument can't be run: MSTest's engine ends it with the Error outcome.
	[TestClass]
	public class WrongSignature
	{
		[TestMethod]
		public void TakesAnArgument(int value)
		{
		}
	}
}
