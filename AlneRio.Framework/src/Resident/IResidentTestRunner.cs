/*
 * Run takes a listener, an assembly file and a cref, and returns a TestRunState; Abort takes no
 * arguments.
 */
namespace AlneRio.Framework.Resident
{
	public interface IResidentTestRunner
	{
		TestRunState Run(ITestListener testListener, string assemblyFile, string cref);
		void Abort();
	}
}
