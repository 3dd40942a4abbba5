// Stand-in for MSTest's engine (Microsoft.VisualStudio.QualityTools.Common): only the members AlneRio.MSTestRunner calls.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.VisualStudio.TestTools.Common
{
	/// <summary>
	/// A test as the engine knows it. The test types (e.g. the unit test element) derive from it and fill in
	/// the adapter, the id and the host type.
	/// </summary>
	public abstract class TestElement : ITestElement
	{
		private readonly List<DeploymentItem> deploymentItems = new List<DeploymentItem>();
		private readonly Hashtable properties = new Hashtable();
		private readonly List<TestCategoryItem> testCategories = new List<TestCategoryItem>();

		/// <summary>Assembly-qualified name of the ITestAdapter type that runs this test.</summary>
		public string Adapter { get; protected set; }

		public string Description { get; set; }

		/// <summary>The file the test comes from.</summary>
		public string Storage { get; set; }

		public string HumanReadableId { get; protected set; }

		/// <summary>Non-null when the test must run in a special host.</summary>
		public string HostType { get; protected set; }

		public bool IsRunnable { get; private set; }

		public string ErrorMessageForNonRunnable { get; private set; }

		public IList<DeploymentItem> DeploymentItems
		{
			get { return deploymentItems; }
		}

		/// <summary>Test properties by name; a missing name gives null.</summary>
		public IDictionary Properties
		{
			get { return properties; }
		}

		public IList<TestCategoryItem> TestCategories
		{
			get { return testCategories; }
		}

		public void AssignIsRunnable(bool isRunnable, string errorMessageForNonRunnable)
		{
			IsRunnable = isRunnable;
			ErrorMessageForNonRunnable = errorMessageForNonRunnable;
		}
	}
}
