// Stand-in for MSTest's unit test object model (Microsoft.VisualStudio.QualityTools.Tips.UnitTest.ObjectModel): only the members AlneRio.MSTestRunner and the stand-in adapter and tip use.
using System;
using Microsoft.VisualStudio.TestTools.Common;

namespace Microsoft.VisualStudio.TestTools.TestTypes.Unit
{
	/// <summary>A unit test: a test method in an assembly, run by the adapter it names.</summary>
	public class UnitTestElement : TestElement
	{
		public UnitTestElement(Guid id, string name, string adapterTypeName, TestMethod testMethod)
		{
			Id = id;
			Name = name;
			Adapter = adapterTypeName;
			TestMethod = testMethod;
			HumanReadableId = testMethod.FullClassName + "." + testMethod.Name;
			AssignIsRunnable(true, null);
		}

		public Guid Id { get; private set; }

		public string Name { get; private set; }

		public TestMethod TestMethod { get; private set; }

		/// <summary>The file of the assembly that holds the test method.</summary>
		public string CodeBase { get; private set; }

		public void AssignCodeBase(string codeBase)
		{
			CodeBase = codeBase;
		}

		public bool Ignored { get; set; }

		public void AssignHostType(string hostType)
		{
			HostType = hostType;
		}

		public string DataSourceSettingName { get; set; }

		public string DataConnectionString { get; set; }

		public string DataTableName { get; set; }

		/// <summary>The data access method's value (0 sequential, 1 random), -1 when not given.</summary>
		public int DataAccessMethod { get; set; }

		public string DataProviderName { get; set; }
	}
}
