/*
 * Failure exception for assertions, tagged as compatible with the Visual Studio
 * AssertFailedException type; the timeout and expected-exception decorators throw it.
 */
using AlneRio.UnitTesting.Compatibility;
using AlneRio.UnitTesting.Exceptions;

namespace AlneRio.UnitTesting.Frameworks.VSTT
{
	[CompatibleException("Microsoft.VisualStudio.TestTools.UnitTesting.AssertFailedException",
		"Microsoft.VisualStudio.QualityTools.UnitTestFramework")]
	public class AssertFailException : AssertFailExceptionBase
	{
		public AssertFailException(string message) : base(message)
		{
		}
	}
}
