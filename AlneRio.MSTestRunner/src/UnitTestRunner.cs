/*
 * Builds MSTest test elements by inspecting the assembly with reflection. TestFramework reads the
 * attributes, and a nested factory creates the tool's own test method and element objects against
 * the object model assembly for MSTestVersion. FindTestElements walks each exported, concrete,
 * non-generic test class, picks its test methods and applies the name filter. It copies the
 * expected exception, data source, description and deployment items onto a new element. The base
 * runner's AssignIsRunnable then decides from ignore flags, categories and host type whether the
 * test runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.VisualStudio.TestTools.Common;

namespace AlneRio.MSTestRunner {
    public class UnitTestRunner : BaseUnitTestRunner {
        /// <summary>
        /// True lets inherited test methods be enumerated; false restricts each class to the
        /// methods it declares.
        /// </summary>
        private readonly bool allowAbstractTests;

        public UnitTestRunner() {
            // For example, MSTestVersion 9.0 gives false and 10.0 gives true.
            allowAbstractTests = MSTestVersion >= new Version(10, 0);
        }

        public UnitTestRunner(bool allowAbstractTests) {
            this.allowAbstractTests = allowAbstractTests;
        }

        /// <summary>
        /// Reflection handles for the object model types of one MSTest version, looked up once in
        /// the constructor and reused for each Create.
        /// </summary>
        private class UnitTestElementFactory {
            private string adapterTypeName;

            private Type testMethodType;
            private PropertyInfo expectedExceptionProperty;
            private PropertyInfo expectedExceptionMessageProperty;

            private Type unitTestElementType;
            private MethodInfo assignCodeBaseMethod;
            private PropertyInfo ignoredProperty;

            private PropertyInfo dataSourceSettingNameProperty;
            private PropertyInfo dataConnectionStringProperty;
            private PropertyInfo dataTableNameProperty;
            private PropertyInfo dataAccessMethodProperty;
            private PropertyInfo dataProviderNameProperty;


            public UnitTestElementFactory(Version mstestVersion) {
                string unitTestMetaDataAssemblyName = string.Format("Microsoft.VisualStudio.QualityTools.Tips.UnitTest.ObjectModel, Version={0}, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", mstestVersion);
                Assembly unitTestMetaDataAssembly = Assembly.Load(unitTestMetaDataAssemblyName);

                testMethodType = unitTestMetaDataAssembly.GetType("Microsoft.VisualStudio.TestTools.TestTypes.Unit.TestMethod");

                expectedExceptionProperty = testMethodType.GetProperty("ExpectedException");
                expectedExceptionMessageProperty = testMethodType.GetProperty("ExpectedExceptionMessage");

                unitTestElementType = unitTestMetaDataAssembly.GetType("Microsoft.VisualStudio.TestTools.TestTypes.Unit.UnitTestElement");
                assignCodeBaseMethod = unitTestElementType.GetMethod("AssignCodeBase");
                ignoredProperty = unitTestElementType.GetProperty("Ignored");

                dataSourceSettingNameProperty = unitTestElementType.GetProperty("DataSourceSettingName");
                dataConnectionStringProperty = unitTestElementType.GetProperty("DataConnectionString");
                dataTableNameProperty = unitTestElementType.GetProperty("DataTableName");
                dataAccessMethodProperty = unitTestElementType.GetProperty("DataAccessMethod");
                dataProviderNameProperty = unitTestElementType.GetProperty("DataProviderName");

                // Kept as a string and handed to each element's constructor as its adapter name.
                adapterTypeName = string.Format("Microsoft.VisualStudio.TestTools.TestTypes.Unit.UnitTestAdapter, Microsoft.VisualStudio.QualityTools.Tips.UnitTest.Adapter, Version={0}, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", mstestVersion);
            }

            public TestElement Create(Guid id, MethodInfo method, Type type, string codeBase, TestFramework.ExpectedException expectedException, TestFramework.DataSource dataSource, string description) {
                // The test method is named after the class being enumerated, not the declaring
                // class, so an inherited method is attributed to each concrete subclass.
                object testMethod = Activator.CreateInstance(testMethodType, new object[] { method.Name, type.FullName });

                // Problem - not all versions of MSTest have ExpectedException* properties on TestMethod
                if (expectedException != null) {
                    if (expectedExceptionProperty != null) {
                        // The exception type travels as its assembly-qualified name string.
                        expectedExceptionProperty.SetValue(testMethod, expectedException.ExceptionType.AssemblyQualifiedName, null);
                    }
                    if (expectedExceptionMessageProperty != null) {
                        expectedExceptionMessageProperty.SetValue(testMethod, expectedException.Message, null);
                    }
                }

                // Every element gets the id passed in; FindTestElements passes Guid.Empty.
                TestElement testElement = (TestElement) Activator.CreateInstance(unitTestElementType, new object[] { id, method.Name, adapterTypeName, testMethod });

                // Storage and AssignCodeBase both receive the assembly file path.
                testElement.Storage = codeBase;

                if (description != null) {
                    testElement.Description = description;
                }

                assignCodeBaseMethod.Invoke(testElement, new object[] { codeBase });

                // Data source fields are copied only when the method has a DataSourceAttribute.
                if (dataSource != null) {
                    dataSourceSettingNameProperty.SetValue(testElement, dataSource.DataSourceSettingName, null);
                    dataConnectionStringProperty.SetValue(testElement, dataSource.ConnectionString, null);
                    dataTableNameProperty.SetValue(testElement, dataSource.TableName, null);
                    dataAccessMethodProperty.SetValue(testElement, dataSource.DataAccessMethod, null);
                    dataProviderNameProperty.SetValue(testElement, dataSource.ProviderInvariantName, null);
                }

                return testElement;
            }
        }

        internal override List<TestElement> FindTestElements(IFilter filter, CategoryFilter categoryFilter, Assembly assembly) {
            List<TestElement> result = new List<TestElement>();

            TestFramework testFramework = TestFramework.FindTestFramework(assembly);
            // An assembly without an MSTest reference yields an empty list, not an error.
            if (testFramework == null) {
                return result;
            }

            // ignoreAttribute can be present on test methods, test classes.
            // The ignored flag is true if present on any one of them.

            BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Public;

            // Mimic the old behaviour of MSTest. 
            if (!allowAbstractTests) {
                // Only enumerate tests defined in the outermost test class.
                bindingFlags = bindingFlags | BindingFlags.DeclaredOnly;
            }

            // At least version 9 MSTest wants this, otherwise attributes on the test method are not found
            bindingFlags = bindingFlags | BindingFlags.Static | BindingFlags.NonPublic;

            string assemblyFile = new Uri(assembly.CodeBase).LocalPath;

            // Built on every call, which loads the object model assembly for MSTestVersion.
            UnitTestElementFactory factory = new UnitTestElementFactory(MSTestVersion);

            // Looping through assembly.GetExportedTypes means that if we try to enumerate tests defined in
            // a class that is un-exported, we won't find any tests in MSTest.
            // This behaviour is what happens when running tests
            // through Visual Studio.

            foreach (Type type in assembly.GetExportedTypes()) {
                // Abstract classes are skipped. When allowAbstractTests is set, their public
                // methods still reach concrete subclasses because DeclaredOnly is then left out.
                if (type.IsAbstract)
                    continue;
                // Open generic classes are skipped.
                if (type.ContainsGenericParameters)
                    continue;
                if (!testFramework.IsTestClass(type)) {
                    continue;
                }
                bool ignored = false;
                if (testFramework.HasIgnoreAttribute(type)) {
                    ignored = true;
                }
                // Read once per class and added to every test element of that class.
                IList<TestFramework.DeploymentItem> classDeploymentItems = testFramework.FindDeploymentItems(type);

                foreach (MethodInfo method in type.GetMethods(bindingFlags)) {
                    if (!testFramework.IsTestMethod(method)) {
                        continue;
                    }

                    // For example, class Demo.MathTests with method Adds gives
                    // Demo.MathTests.Adds; a nested class's FullName contains a plus sign, as in
                    // Demo.Outer+Inner.Adds.
                    string humanReadableId = type.FullName + "." + method.Name;

                    if (!filter.Include(humanReadableId)) {
                        continue;
                    }

                    TestFramework.ExpectedException expectedException = testFramework.FindExpectedException(method);
                    TestFramework.DataSource dataSource = testFramework.FindDataSource(method);
                    string description = testFramework.FindDescription(method);

                    // Elements are created before the ignore and category checks, so ignored tests
                    // still appear in the result.
                    TestElement testElement = factory.Create(Guid.Empty, method, type, assemblyFile, expectedException, dataSource, description);

                    bool ignoredMethod = testFramework.HasIgnoreAttribute(method);
                    // A class-level ignore marks every test in that class as ignored.
                    bool isIgnored = ignored || ignoredMethod;

                    IList<string> testCategories = getTestCategories(testFramework, method);
                    // Only the presence of a HostType attribute matters here.
                    bool hasHostType = (testFramework.FindHostType(method) != null);
                    IList<TestFramework.DeploymentItem> methodDeploymentItems = testFramework.FindDeploymentItems(method);

                    // Class items come before method items, and duplicates are not removed.
                    addDeploymentItems (testElement, classDeploymentItems);
                    addDeploymentItems(testElement, methodDeploymentItems);

                    // The base runner decides whether the test can run from the ignore flag, the
                    // category filter and whether a host type is set.
                    AssignIsRunnable(testElement, isIgnored, categoryFilter, testCategories, hasHostType);

                    result.Add(testElement);
                }
            }

            return result;
        }

        /// <summary>
        /// Converts each holder into the tool's DeploymentItem and appends it to the element's
        /// list.
        /// </summary>
        private static void addDeploymentItems(TestElement testElement, IList<TestFramework.DeploymentItem> deploymentItems) {
            foreach (TestFramework.DeploymentItem deploymentItem in deploymentItems) {
                testElement.DeploymentItems.Add(new DeploymentItem (deploymentItem.Path, deploymentItem.OutputDirectory));
            }
        }

        /// <summary>
        /// A TestProperty named TestCategory comes first, then the category attribute values; for
        /// example, TestProperty("TestCategory", "Slow") plus TestCategory("Db") gives Slow, Db.
        /// </summary>
        private IList<string> getTestCategories(TestFramework testFramework, MethodInfo method) {
            List<string> list = new List<string>();

            IDictionary<string, string> testProperties = testFramework.FindTestProperties(method);
            string testCategory;
            // TryGetValue leaves testCategory null when the key is missing, so nothing is added.
            testProperties.TryGetValue("TestCategory", out testCategory);
            if (testCategory != null) {
                list.Add(testCategory);
            }

            IList<string> testCategories = testFramework.FindTestCategories(method);
            list.AddRange(testCategories);

            return list;
        }
    }
}
