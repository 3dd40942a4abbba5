// Stand-in for MSTest's engine (Microsoft.VisualStudio.QualityTools.Common): only the members AlneRio.MSTestRunner calls.
namespace Microsoft.VisualStudio.TestTools.Common
{
	/// <summary>Settings of a test run, read from a run configuration file.</summary>
	public class TestRunConfiguration
	{
		private readonly string name;
		private readonly string file;

		public TestRunConfiguration(string name, string file)
		{
			this.name = name;
			this.file = file;
		}

		/// <summary>Whether deployment items are copied to a separate deployment directory.</summary>
		public bool IsDeploymentEnabled { get; internal set; }

		/// <summary>Whether the tests run in a separate process.</summary>
		public bool IsExecutedOutOfProc { get; internal set; }
	}

	public class TestRun
	{
		internal TestRun()
		{
		}

		public TestRunConfiguration RunConfiguration { get; set; }
	}
}
