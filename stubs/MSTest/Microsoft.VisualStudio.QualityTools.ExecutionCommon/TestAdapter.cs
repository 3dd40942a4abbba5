// Stand-in for MSTest's engine (Microsoft.VisualStudio.QualityTools.ExecutionCommon): only the members AlneRio.MSTestRunner calls.
using Microsoft.VisualStudio.TestTools.Common;
using Microsoft.VisualStudio.TestTools.Execution;

namespace Microsoft.VisualStudio.TestTools.TestAdapter
{
	/// <summary>Runs the tests of one test type; named by TestElement.Adapter.</summary>
	public interface ITestAdapter
	{
		void Initialize(IRunContext runContext);
		void Run(ITestElement testElement, ITestContext testContext);
		void PreTestRunFinished(IRunContext runContext);
		void Cleanup();
	}
}
