// Stand-in for MSTest's engine (Microsoft.VisualStudio.QualityTools.Common): only the members AlneRio.MSTestRunner calls.
using System;
using System.Collections;

namespace Microsoft.VisualStudio.TestTools.Common
{
	/// <summary>A test type's entry point: finds the tests in a file.</summary>
	public interface ITip
	{
		/// <summary>Returns the TestElements found in <paramref name="location"/>.</summary>
		ICollection Load(string location, object projectData, IWarningHandler warningHandler);
	}

	/// <summary>The test management interface a test type is built with.</summary>
	public interface ITmi
	{
	}

	public interface IWarningHandler
	{
		void Write(object sender, WarningEventArgs ea);
	}

	public class WarningEventArgs : EventArgs
	{
		public WarningEventArgs(string warning)
		{
			Warning = warning;
		}

		public string Warning { get; private set; }
	}
}
