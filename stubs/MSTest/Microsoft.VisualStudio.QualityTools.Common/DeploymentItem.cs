// Stand-in for MSTest's engine (Microsoft.VisualStudio.QualityTools.Common): only the members AlneRio.MSTestRunner calls.
namespace Microsoft.VisualStudio.TestTools.Common
{
	/// <summary>A file or folder to copy before a test runs, relative to an output directory.</summary>
	public class DeploymentItem
	{
		public DeploymentItem(string path, string outputDirectory)
		{
			Path = path;
			OutputDirectory = outputDirectory;
		}

		public string Path { get; private set; }

		public string OutputDirectory { get; private set; }
	}
}
