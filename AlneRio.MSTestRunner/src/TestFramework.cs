/*
 * Reads MSTest attributes by reflection against whichever framework assembly the test assembly
 * references, instead of through compiled references to attribute types. FindTestFramework finds
 * and loads that assembly and builds an instance. Its constructor resolves each attribute type and
 * the properties to read from it once. The public Is and Find methods then query a type or method
 * and copy attribute values into the small nested holder classes or plain collections. Every
 * lookup goes through findAttributes, which asks the member for attribute instances of the
 * resolved type.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using AlneRio.Framework.Options;

namespace AlneRio.MSTestRunner {
    public class TestFramework {
        /// <summary>
        /// Used to identify the MSTest framework assembly.
        /// </summary>
        public const string FRAMEWORK_ASSEMBLY_NAME = "Microsoft.VisualStudio.QualityTools.UnitTestFramework";

        /// <summary>
        /// The shared namespace of the test attributes.
        /// </summary>
        const string NAMESPACE = "Microsoft.VisualStudio.TestTools.UnitTesting";

        /// <summary>
        /// The type of TestClassAttribute.
        /// </summary>
        private Type testClassAttributeType;

        /// <summary>
        /// The type of TestClassExtensionAttribute.
        /// </summary>
        private Type testClassExtensionAttributeType;
        private Type testMethodAttributeType;
        private Type expectedExceptionAttributeType;

        /// <summary>
        /// Read from ExpectedExceptionAttribute; may be null when the attribute has no such
        /// property, a case FindExpectedException allows for.
        /// </summary>
        private PropertyInfo exceptionTypeProperty;
        private PropertyInfo messageProperty;

        private Type ignoreAttributeType;
        private Type deploymentItemAttributeType;

        private PropertyInfo deploymentItemPathProperty;
        private PropertyInfo deploymentItemOutputDirectoryProperty;

        private Type descriptionAttributeType;
        private PropertyInfo descriptionProperty;

        private Type hostTypeAttributeType;
        private PropertyInfo hostTypeProperty;

        private Type testPropertyAttributeType;
        private PropertyInfo testPropertyNameProperty;
        private PropertyInfo testPropertyValueProperty;

        private Type testCategoryAttributeType;
        private PropertyInfo testCategoryTestCategoriesProperty;

        private Type dataSourceAttributeType;

        private PropertyInfo dataSourceProviderInvariantNameProperty;
        private PropertyInfo dataSourceConnectionStringProperty;
        private PropertyInfo dataSourceTableNameProperty;
        private PropertyInfo dataSourceDataAccessMethodProperty;
        private PropertyInfo dataSourceDataSourceSettingNameProperty;


        /// <summary>
        /// Searches for a supported test framework from the references of the
        /// target assembly. Returns <code>null</code> if the test framework is
        /// not found.
        /// </summary>
        public static TestFramework FindTestFramework(Assembly targetAssembly) {
            // Compares only the simple name, then loads the exact reference, so the framework
            // version is whatever the test assembly was built against; the first matching
            // reference wins.
            foreach (AssemblyName name in targetAssembly.GetReferencedAssemblies()) {
                if (name.Name == FRAMEWORK_ASSEMBLY_NAME) {
                    Assembly assembly = Assembly.Load(name);
                    return new TestFramework(assembly);
                }
            }
            // Null means the assembly does not reference MSTest; UnitTestRunner then returns no
            // tests.
            return null;
        }

        /// <summary>
        /// Resolves each attribute type and the properties to read from it, once per framework
        /// assembly. TestClassExtensionAttribute and TestCategoryBaseAttribute may be missing. The
        /// ExpectedException, DeploymentItem, TestProperty, Description, HostType and DataSource
        /// types are dereferenced directly here, so the constructor requires them to exist.
        /// </summary>
        private TestFramework(Assembly assembly) {
            string fullname;

            //TestClass
            fullname = NAMESPACE + ".TestClassAttribute";
            // Passing false makes GetType return null instead of throwing when the type is not in
            // the assembly.
            testClassAttributeType = assembly.GetType(fullname, false);

            //TestClassExtension
            fullname = NAMESPACE + ".TestClassExtensionAttribute";
            testClassExtensionAttributeType = assembly.GetType(fullname, false);

            //TestMethod
            fullname = NAMESPACE + ".TestMethodAttribute";
            testMethodAttributeType = assembly.GetType(fullname, false);

            //ExpectedException
            fullname = NAMESPACE + ".ExpectedExceptionAttribute";
            expectedExceptionAttributeType = assembly.GetType(fullname, false);

            exceptionTypeProperty = expectedExceptionAttributeType.GetProperty("ExceptionType");
            messageProperty = expectedExceptionAttributeType.GetProperty("Message");

            //Ignore
            fullname = NAMESPACE + ".IgnoreAttribute";
            ignoreAttributeType = assembly.GetType(fullname, false);

            //DeploymentItem
            fullname = NAMESPACE + ".DeploymentItemAttribute";
            deploymentItemAttributeType = assembly.GetType(fullname, false);

            deploymentItemPathProperty = deploymentItemAttributeType.GetProperty("Path");
            deploymentItemOutputDirectoryProperty = deploymentItemAttributeType.GetProperty("OutputDirectory");

            //TestProperty
            fullname = NAMESPACE + ".TestPropertyAttribute";
            testPropertyAttributeType = assembly.GetType(fullname, false);

            testPropertyNameProperty = testPropertyAttributeType.GetProperty("Name");
            testPropertyValueProperty = testPropertyAttributeType.GetProperty("Value");

            //Description
            fullname = NAMESPACE + ".DescriptionAttribute";
            descriptionAttributeType = assembly.GetType(fullname, false);

            descriptionProperty = descriptionAttributeType.GetProperty("Description");

            //HostType
            fullname = NAMESPACE + ".HostTypeAttribute";
            hostTypeAttributeType = assembly.GetType(fullname, false);

            hostTypeProperty = hostTypeAttributeType.GetProperty("HostType");

            //TestCategoryBase
            fullname = NAMESPACE + ".TestCategoryBaseAttribute";
            testCategoryAttributeType = assembly.GetType(fullname, false);

            // When the category base attribute is missing, its property stays null and
            // FindTestCategories returns an empty list without touching it.
            if (testCategoryAttributeType != null) {
                testCategoryTestCategoriesProperty = testCategoryAttributeType.GetProperty("TestCategories");
            }

            //DataSource
            fullname = NAMESPACE + ".DataSourceAttribute";
            dataSourceAttributeType = assembly.GetType(fullname, false);

            dataSourceProviderInvariantNameProperty = dataSourceAttributeType.GetProperty("ProviderInvariantName");
            dataSourceConnectionStringProperty = dataSourceAttributeType.GetProperty("ConnectionString");
            dataSourceTableNameProperty = dataSourceAttributeType.GetProperty("TableName");
            dataSourceDataAccessMethodProperty = dataSourceAttributeType.GetProperty("DataAccessMethod");
            dataSourceDataSourceSettingNameProperty = dataSourceAttributeType.GetProperty("DataSourceSettingName");
        }

        /// <summary>
        /// Inherit is false, so the attribute must sit on the class itself; a subclass of a marked
        /// base class does not qualify unless it is marked too. Either attribute is enough.
        /// </summary>
        public bool IsTestClass(Type type) {
            if (hasAttribute(type, testClassAttributeType, false)) {
                return true;
            }

            if (testClassExtensionAttributeType != null) {
                if (hasAttribute(type, testClassExtensionAttributeType, false)) {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Also non-inherited, so an overriding method must carry its own attribute.
        /// </summary>
        public bool IsTestMethod(MethodInfo method) {
            return hasAttribute(method, testMethodAttributeType, false);
        }

        /// <summary>
        /// Copies only the first ExpectedExceptionAttribute found, and returns null when the method
        /// has none. A property missing from the attribute leaves the matching field null.
        /// </summary>
        public ExpectedException FindExpectedException(MethodInfo method) {
            object objectValue = findAttribute(method, expectedExceptionAttributeType, false);

            if (objectValue == null) {
                return null;
            }

            ExpectedException expectedException = new ExpectedException();

            if (messageProperty != null) {
                expectedException.Message = (string) messageProperty.GetValue(objectValue, null);
            }
            if (exceptionTypeProperty != null) {
                expectedException.ExceptionType = (Type) exceptionTypeProperty.GetValue(objectValue, null);
            }

            return expectedException;
        }

        /// <summary>
        /// Checks only the member's own IgnoreAttribute; UnitTestRunner calls this for both the
        /// class and the method and ORs the results.
        /// </summary>
        public bool HasIgnoreAttribute(MemberInfo member) {
            return hasAttribute(member, ignoreAttributeType, false);
        }


        /// <summary>
        /// Unlike the other lookups this passes inherit true, so items declared on base classes or
        /// overridden methods can also be returned, as far as the attribute's usage allows. Each
        /// attribute instance becomes one DeploymentItem.
        /// </summary>
        public IList<DeploymentItem> FindDeploymentItems(MemberInfo member) {
            List<DeploymentItem> deploymentItems = new List<DeploymentItem>();

            object[] attributes = findAttributes(member, deploymentItemAttributeType, true);
            foreach (object instance in attributes) {
                DeploymentItem deploymentItem = new DeploymentItem();
                deploymentItem.Path = (string) deploymentItemPathProperty.GetValue(instance, null);
                deploymentItem.OutputDirectory = (string) deploymentItemOutputDirectoryProperty.GetValue(instance, null);

                deploymentItems.Add(deploymentItem);
            }

            return deploymentItems;
        }

        /// <summary>
        /// Null when the member has no DescriptionAttribute; with several, the first returned is
        /// used.
        /// </summary>
        public string FindDescription(MemberInfo member) {
            object descriptionAttribute = findAttribute(member, descriptionAttributeType, false);

            if (descriptionAttribute == null) {
                return null;
            }

            return (string) descriptionProperty.GetValue(descriptionAttribute, null);
        }

        /// <summary>
        /// Null when absent; UnitTestRunner only checks whether a host type exists, not its value.
        /// </summary>
        public string FindHostType(MethodInfo method) {
            object hostTypeAttribute = findAttribute(method, hostTypeAttributeType, false);

            if (hostTypeAttribute == null) {
                return null;
            }

            return (string) hostTypeProperty.GetValue(hostTypeAttribute, null);
        }


        /// <summary>
        /// Keyed by property name, so two attributes with the same name keep just one value: that
        /// of whichever is read later.
        /// </summary>
        public IDictionary<string, string> FindTestProperties(MethodInfo method) {
            Dictionary<string, string> testProperties = new Dictionary<string, string>();

            object[] attributes = findAttributes(method, testPropertyAttributeType, false);
            foreach (object instance in attributes) {
                string name = (string) testPropertyNameProperty.GetValue(instance, null);
                string value = (string) testPropertyValueProperty.GetValue(instance, null);

                testProperties[name] = value;
            }

            return testProperties;
        }

        /// <summary>
        /// Flattens the TestCategories list of each category attribute into one list and keeps
        /// duplicates; for example, attributes giving {A,B} and {B} yield three entries, with B
        /// twice.
        /// </summary>
        public IList<string> FindTestCategories(MethodInfo method) {
            List<string> testCategories = new List<string>();

            if (testCategoryAttributeType != null) {
                object[] attributes = findAttributes(method, testCategoryAttributeType, false);
                foreach (object instance in attributes) {
                    // Cast to IList<string>, so the attribute's TestCategories value must
                    // implement that interface.
                    IList<string> categoryStrings = (IList<string>) testCategoryTestCategoriesProperty.GetValue(instance, null);
                    testCategories.AddRange(categoryStrings);
                }
            }

            return testCategories;
        }

        /// <summary>
        /// Returns null without a DataSourceAttribute; otherwise copies its five values.
        /// DataAccessMethod comes from the attribute as a boxed value and is unboxed here as int.
        /// </summary>
        public DataSource FindDataSource(MethodInfo method) {
            object dataSourceAttribute = findAttribute(method, dataSourceAttributeType, false);

            if (dataSourceAttribute == null) {
                return null;
            }

            DataSource dataSource = new DataSource();
            dataSource.ProviderInvariantName = (string) dataSourceProviderInvariantNameProperty.GetValue(dataSourceAttribute, null);
            dataSource.ConnectionString = (string) dataSourceConnectionStringProperty.GetValue(dataSourceAttribute, null);
            dataSource.TableName = (string) dataSourceTableNameProperty.GetValue(dataSourceAttribute, null);
            dataSource.DataAccessMethod = (int) dataSourceDataAccessMethodProperty.GetValue(dataSourceAttribute, null);
            dataSource.DataSourceSettingName = (string) dataSourceDataSourceSettingNameProperty.GetValue(dataSourceAttribute, null);
            return dataSource;
        }


        /// <summary>
        /// All three helpers rest on GetCustomAttributes, which returns an empty array when nothing
        /// matches, so hasAttribute and findAttribute never see null.
        /// </summary>
        private static bool hasAttribute(ICustomAttributeProvider provider, Type attributeType, bool inherit) {
            return findAttributes(provider, attributeType, inherit).Length > 0;
        }

        /// <summary>
        /// Of several matching instances, only index 0 is taken.
        /// </summary>
        private static object findAttribute(ICustomAttributeProvider provider, Type attributeType, bool inherit) {
            object[] attributes = findAttributes(provider, attributeType, inherit);
            if (attributes.Length == 0) return null;
            return attributes[0];
        }

        private static object[] findAttributes(ICustomAttributeProvider provider, Type attributeType, bool inherit) {
            return provider.GetCustomAttributes(attributeType, inherit);
        }

        /// <summary>
        /// Plain holders that carry attribute values to UnitTestRunner without it touching
        /// framework types.
        /// </summary>
        public class ExpectedException {
            public Type ExceptionType;
            public string Message;
        }

        public class DeploymentItem {
            public string Path;
            public string OutputDirectory;
        }

        public class DataSource {
            public string DataSourceSettingName;
            public string ProviderInvariantName;
            public string ConnectionString;
            public string TableName;
            /// <summary>
            /// Starts at -1; FindDataSource overwrites it with the attribute's value.
            /// </summary>
            public int DataAccessMethod = -1;
        }
    }
}
