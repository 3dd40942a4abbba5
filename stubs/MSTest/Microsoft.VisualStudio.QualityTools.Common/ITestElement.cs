// Stand-in for MSTest's engine (Microsoft.VisualStudio.QualityTools.Common): only the members AlneRio.MSTestRunner calls.
namespace Microsoft.VisualStudio.TestTools.Common
{
	public interface ITestElement
	{
		bool IsRunnable { get; }
		string ErrorMessageForNonRunnable { get; }
		string HumanReadableId { get; }
	}
}
