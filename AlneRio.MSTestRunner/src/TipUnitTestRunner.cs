/*
 * Lists tests by handing the assembly file to the unit test tip of the configured MSTest version,
 * rather than by reading attributes itself. FindTestElements filters the loaded elements by
 * readable identifier. It then works out each element's ignored state, categories and host type
 * and passes them to the base runner's AssignIsRunnable.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Generic;
using System.Collections;
using Microsoft.VisualStudio.TestTools.Common;

namespace AlneRio.MSTestRunner {

    // Used for version 10 of Visual Studio Test tools

    public class TipUnitTestRunner : BaseUnitTestRunner {

        /// <summary>
        /// Derives from MarshalByRefObject so the tip can hold it by reference across application
        /// domains; every load warning goes to trace output only.
        /// </summary>
        class WarningHandler : MarshalByRefObject, IWarningHandler {
            public void Write(object sender, WarningEventArgs ea) {
                Trace.WriteLine("Warning: " + ea.Warning);
            }
        }

        internal override List<TestElement> FindTestElements(IFilter filter, CategoryFilter categoryFilter, Assembly assembly) {
            List<TestElement> result = new List<TestElement>();
            // CodeBase is a file URI; LocalPath turns it into the file system path the tip loads.
            string assemblyFile = new Uri(assembly.CodeBase).LocalPath;
            ICollection tests = enumerateTests(assemblyFile);
            foreach (TestElement testElement in tests) {
                // Filtering happens only after the tip has loaded every test in the file.
                if (!filter.Include(testElement.HumanReadableId)) {
                    continue;
                }

                bool ignored = getIgnored(testElement);
                IList<string> testCategories = getTestCategories(testElement);
                bool hasHostType = (testElement.HostType != null);

                AssignIsRunnable(testElement, ignored, categoryFilter, testCategories, hasHostType);
                result.Add(testElement);
            }
            return result;
        }

        /// <summary>
        /// Looks Ignored up on the element's runtime type; if that type lacks it, the test counts
        /// as not ignored.
        /// </summary>
        private static bool getIgnored(TestElement testElement) {
            PropertyInfo ignoredProperty = testElement.GetType().GetProperty("Ignored");
            if (ignoredProperty == null) {
                return false;
            }
            return (bool) ignoredProperty.GetValue(testElement, null);
        }

        /// <summary>
        /// A TestCategory entry in the element's properties comes first, then each TestCategories
        /// item; the same name can appear twice.
        /// </summary>
        private IList<string> getTestCategories(TestElement testElement) {
            List<string> list = new List<string>();

            string testCategory = (string) testElement.Properties["TestCategory"];
            if (testCategory != null) {
                list.Add(testCategory);
            }

            foreach (TestCategoryItem testCategoryItem in testElement.TestCategories) {
                list.Add(testCategoryItem.TestCategory);
            }

            return list;
        }


        private ICollection enumerateTests(string assemblyFile) {
            // MSTestVersion from the base runner supplies the version in the strong name, for
            // example 10.0.0.0.
            string tipAssemblyName = string.Format ("Microsoft.VisualStudio.QualityTools.Tips.UnitTest.Tip, Version={0}, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", MSTestVersion);
            Assembly tipAssembly = Assembly.Load(tipAssemblyName);
            Type tipType = tipAssembly.GetType("Microsoft.VisualStudio.TestTools.TestTypes.Unit.UnitTestTip");
            ConstructorInfo tipConstructor = tipType.GetConstructor(new Type[] {
                typeof (ITmi) });
            object tmiWarningEventHandler = null;
            if (MSTestVersion == new Version ("10.0.0.0")) {
                Type tmiType = Type.GetType("Microsoft.VisualStudio.TestTools.TestManagement.Tmi, Microsoft.VisualStudio.QualityTools.TMI, Version=10.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", true);
                Type tmiWarningEventHandlerType = tmiType.GetNestedType("TmiWarningEventHandler");
                ConstructorInfo tmiWarningEventHandlerConstructor = tmiType.GetConstructor(new Type[] {
                    tmiWarningEventHandlerType });
                tmiWarningEventHandler = tmiWarningEventHandlerConstructor.Invoke(new object[] { null });
            }
            ITip tip = (ITip) tipConstructor.Invoke(new object[] { tmiWarningEventHandler });
            return tip.Load(assemblyFile, null, new WarningHandler());
        }
    }
}
