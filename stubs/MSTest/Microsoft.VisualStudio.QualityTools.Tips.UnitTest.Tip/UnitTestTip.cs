// Stand-in for MSTest's unit test tip (Microsoft.VisualStudio.QualityTools.Tips.UnitTest.Tip): only the members AlneRio.MSTestRunner calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.VisualStudio.TestTools.Common;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using DeploymentItem = Microsoft.VisualStudio.TestTools.Common.DeploymentItem;
using DeploymentItemAttribute = Microsoft.VisualStudio.TestTools.UnitTesting.DeploymentItemAttribute;
using DescriptionAttribute = Microsoft.VisualStudio.TestTools.UnitTesting.DescriptionAttribute;

namespace Microsoft.VisualStudio.TestTools.TestTypes.Unit
{
	/// <summary>
	/// The unit test type's entry point: finds the [TestMethod]s of the exported, concrete [TestClass]es
	/// of an assembly and describes each as a UnitTestElement run by the UnitTestAdapter.
	/// </summary>
	public class UnitTestTip : ITip
	{
		private readonly ITmi tmi;

		public UnitTestTip(ITmi tmi)
		{
			this.tmi = tmi;
		}

		public ICollection Load(string location, object projectData, IWarningHandler warningHandler)
		{
			List<TestElement> result = new List<TestElement>();
			Assembly assembly;
			try
			{
				assembly = Assembly.LoadFrom(location);
			}
			catch (Exception e)
			{
				warn(warningHandler, string.Format("Could not load '{0}': {1}", location, e.Message));
				return result;
			}

			string adapterTypeName = string.Format("Microsoft.VisualStudio.TestTools.TestTypes.Unit.UnitTestAdapter, Microsoft.VisualStudio.QualityTools.Tips.UnitTest.Adapter, Version={0}, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", typeof(UnitTestTip).Assembly.GetName().Version);

			foreach (Type type in assembly.GetExportedTypes())
			{
				if (type.IsAbstract || type.ContainsGenericParameters || !type.IsDefined(typeof(TestClassAttribute), false))
					continue;

				bool classIgnored = type.IsDefined(typeof(IgnoreAttribute), false);
				foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public))
				{
					if (!method.IsDefined(typeof(TestMethodAttribute), false))
						continue;
					if (method.GetParameters().Length > 0)
					{
						warn(warningHandler, string.Format("Test method {0}.{1} takes parameters: skipped.", type.FullName, method.Name));
						continue;
					}
					result.Add(createElement(adapterTypeName, location, type, method, classIgnored));
				}
			}
			return result;
		}

		private static UnitTestElement createElement(string adapterTypeName, string location, Type type, MethodInfo method, bool classIgnored)
		{
			TestMethod testMethod = new TestMethod(method.Name, type.FullName);
			ExpectedExceptionAttribute expectedException = (ExpectedExceptionAttribute)Attribute.GetCustomAttribute(method, typeof(ExpectedExceptionAttribute), false);
			// The attribute's AllowDerivedTypes setting is not copied into the TestMethod here,
			// unlike MSTest, which honours it when matching the thrown exception.
			if (expectedException != null)
			{
				// this attribute's second argument is the message for "no exception thrown", not the one expected
				testMethod.ExpectedException = expectedException.ExceptionType.AssemblyQualifiedName;
			}

			// A new random Id is made on every load, unlike MSTest, which derives a unit test's Id
			// from its class and method names, so it stays the same between loads.
			UnitTestElement element = new UnitTestElement(Guid.NewGuid(), method.Name, adapterTypeName, testMethod);
			element.Storage = location;
			element.AssignCodeBase(location);
			element.Ignored = classIgnored || method.IsDefined(typeof(IgnoreAttribute), false);

			DescriptionAttribute description = (DescriptionAttribute)Attribute.GetCustomAttribute(method, typeof(DescriptionAttribute), false);
			if (description != null)
				element.Description = description.Description;

			foreach (TestPropertyAttribute property in method.GetCustomAttributes(typeof(TestPropertyAttribute), false))
				element.Properties[property.Name] = property.Value;

			foreach (TestCategoryBaseAttribute category in method.GetCustomAttributes(typeof(TestCategoryBaseAttribute), false))
			{
				foreach (string name in category.TestCategories)
					element.TestCategories.Add(new TestCategoryItem(name));
			}

			HostTypeAttribute hostType = (HostTypeAttribute)Attribute.GetCustomAttribute(method, typeof(HostTypeAttribute), false);
			if (hostType != null)
				element.AssignHostType(hostType.HostType);

			addDeploymentItems(element, type);
			addDeploymentItems(element, method);

			DataSourceAttribute dataSource = (DataSourceAttribute)Attribute.GetCustomAttribute(method, typeof(DataSourceAttribute), false);
			if (dataSource != null)
			{
				element.DataSourceSettingName = dataSource.DataSourceSettingName;
				element.DataConnectionString = dataSource.ConnectionString;
				element.DataTableName = dataSource.TableName;
				element.DataAccessMethod = (int)dataSource.DataAccessMethod;
				element.DataProviderName = dataSource.ProviderInvariantName;
			}
			// Timeout, Owner and Priority attributes are not read into the element here, unlike
			// MSTest, which records them and enforces the timeout.
			return element;
		}

		private static void addDeploymentItems(UnitTestElement element, MemberInfo member)
		{
			foreach (DeploymentItemAttribute item in member.GetCustomAttributes(typeof(DeploymentItemAttribute), true))
				element.DeploymentItems.Add(new DeploymentItem(item.Path, item.OutputDirectory));
		}

		private static void warn(IWarningHandler warningHandler, string warning)
		{
			if (warningHandler != null)
				warningHandler.Write(typeof(UnitTestTip), new WarningEventArgs(warning));
		}
	}
}
