/*
 * Holds one test runner's settings and converts them between three forms: an XML descriptor file
 * read by Load, a registry key read by Create and written by Write, and the public fields. Load
 * resolves relative paths against the descriptor's folder and fills the friendly name's
 * placeholders from the target version. Create picks the runner type and the resolution mode from
 * which registry value names are present, and Write encodes those choices back into the same
 * names. Instances compare by priority and then by name, which the configuration's sort relies on.
 */
using System;
using System.Threading;
using Microsoft.Win32;
using System.IO;
using System.Xml;

namespace AlneRio.Configuration {
    /// <summary>
    /// Represents information about a Test Runner.
    /// </summary>
    public class TestRunnerInfo : IComparable {
        /// <summary>
        /// The name of the Test Runner, this will
        /// be displayed in the user interface.
        /// </summary>
        public string Name;
        /// <summary>
        /// The original assembly path of the test runner,
        /// before any resolution into a full path.
        /// </summary>
        public string AssemblyPath;
        /// <summary>
        /// A fully qualified path to the Assembly containing the Test Runner.
        /// </summary>
        public string AssemblyFullPath;
        /// <summary>
        /// A fully qualified type name of a class that implements
        /// the 'AlneRio.TestRunner.ITestRunner' interface.
        /// </summary>
        public string TypeName;
        /// <summary>
        /// A clause used to determine which version of an Assembly the 
        /// test runner depends on.
        /// </summary>
        public TargetFrameworkInfo TargetFramework;
        /// <summary>
        /// The priority associated with the test runner.
        /// </summary>
        public int Priority;

        /// <summary>
        /// Load combines these paths with the descriptor's folder (an absolute path survives
        /// Path.Combine unchanged), Create copies them from the registry as stored, and Write
        /// stores each one only when it is not null.
        /// </summary>
        public string Application;
        public string Application86;
        public string ApplicationName;
        public string ApplicationRuntimeVersion;
        public string RuntimeVersion;

        /// <summary>
        /// Encoded in the registry by the suffix of the target framework value name: _Directory,
        /// _Reference, or none for Hybrid. A plain value of "*" reads as None with no framework.
        /// </summary>
        public TargetResolution TargetResolution;

        /// <summary>
        /// Create sets Resident when TypeName_Resident exists, AppDomain when only TypeName exists,
        /// and None when neither does; Load defaults to AppDomain.
        /// </summary>
        public TestRunnerType TestRunnerType;
        /// <summary>
        /// Defaults to ApartmentState.STA, the enum's zero value, so Write stores "STA" even for a
        /// runner whose source named no apartment state.
        /// </summary>
        public ApartmentState ApartmentState;

        public static TestRunnerInfo Load(string file, TargetFrameworkInfo targetFramework) {
            var doc = new XmlDocument();
            doc.Load(file);
            return Load(file, targetFramework, doc);
        }

        /// <summary>
        /// Checks the root element and the three required elements, throwing an
        /// ApplicationException that names the document's BaseURI. Optional elements fall back to
        /// AppDomain type, Hybrid resolution and priority 0.
        /// </summary>
        public static TestRunnerInfo Load(string file, TargetFrameworkInfo targetFramework, XmlDocument doc) {
            // check the xml document
            if (doc.DocumentElement == null) {
                throw new ApplicationException("Missing 'TestRunner' element in: " + doc.BaseURI);
            }
            if (doc.DocumentElement.Name != "TestRunner") {
                throw new ApplicationException("Expected root element to be 'TestRunner' not '" + doc.DocumentElement.Name + "' in: " + doc.BaseURI);
            }
            var friendlyName = findText(doc, "FriendlyName");
            if (friendlyName == null) {
                throw new ApplicationException("Missing 'TestRunner/FriendlyName' element in: " + doc.BaseURI);
            }
            // FriendlyName may contain placeholders {0} to {3} for the version's major, minor,
            // build and revision: "NUnit {0}.{1}" with version 2.5.10 becomes "NUnit 2.5". Without
            // a target framework or version, the text is kept as written.
            var name = friendlyName;
            if (targetFramework != null) {
                var version = targetFramework.AssemblyName.Version;
                if (version != null) {
                    name = string.Format(name, version.Major, version.Minor, version.Build, version.Revision);
                }
            }
            var assemblyPath = findText(doc, "AssemblyPath");
            if (assemblyPath == null) {
                throw new ApplicationException("Missing 'TestRunner/AssemblyPath' element in: " + doc.BaseURI);
            }
            // The assembly path is relative to the descriptor's folder and is then normalized: a
            // file C:\r\runner.xml with "..\bin\a.dll" gives C:\bin\a.dll.
            var fileInfoDir = Path.GetDirectoryName(file);
            assemblyPath = Path.Combine(fileInfoDir, assemblyPath);
            var fullAssemblyPath = Path.GetFullPath(assemblyPath);
            var typeName = findText(doc, "TypeName");
            if (typeName == null) {
                throw new ApplicationException("Missing 'TestRunner/TypeName' element in: " + doc.BaseURI);
            }
            var testRunnerType = TestRunnerType.AppDomain;
            var testRunnerTypeName = findText(doc, "TestRunnerType");
            if (testRunnerTypeName != null) {
                // Enum.Parse here is case-sensitive and throws ArgumentException for an unknown
                // name, so a misspelled element aborts the whole load.
                testRunnerType = (TestRunnerType)Enum.Parse(typeof(TestRunnerType), testRunnerTypeName);
            }
            var targetResolution = TargetResolution.Hybrid;
            var targetResolutionText = findText(doc, "TargetResolution");
            if (targetResolutionText != null) {
                targetResolution = (TargetResolution)Enum.Parse(typeof(TargetResolution), targetResolutionText);
            }
            // Descriptor files carry no priority, so every runner loaded from XML gets 0.
            var priority = 0;
            var testRunner = new TestRunnerInfo(name, fullAssemblyPath, typeName, testRunnerType, targetFramework, targetResolution, priority);

            var apartmentState = findText(doc, "ApartmentState");
            if (apartmentState != null) {
                testRunner.ApartmentState = (ApartmentState)Enum.Parse(typeof(ApartmentState), apartmentState);
            }
            var application = findText(doc, "Application");
            if (application != null) {
                // Unlike the assembly path, these are combined with the folder but not passed
                // through GetFullPath.
                testRunner.Application = Path.Combine(fileInfoDir, application);
            }
            var application86 = findText(doc, "Application86");
            if (application86 != null) {
                testRunner.Application86 = Path.Combine(fileInfoDir, application86);
            }
            testRunner.ApplicationName = findText(doc, "ApplicationName");
            return testRunner;
        }

        private static string findText(XmlDocument doc, string name) {
            // The name is an XPath relative to the root, so only direct children match; an empty
            // element yields an empty string rather than null.
            var element = (XmlElement)doc.DocumentElement.SelectSingleNode(name);
            if (element != null) {
                return element.InnerText;
            }
            return null;
        }

        /// <summary>
        /// Stores the priority as text in the key's default value, and the type name under
        /// TypeName_Resident or TypeName according to runner type, so Create can read back the same
        /// choices.
        /// </summary>
        public static void Write(Microsoft.Win32.RegistryKey testRunnerKey, TestRunnerInfo testRunner) {
            testRunnerKey.SetValue(null, testRunner.Priority.ToString());
            testRunnerKey.SetValue("FriendlyName", testRunner.Name);
            testRunnerKey.SetValue("AssemblyPath", testRunner.AssemblyFullPath);
            switch (testRunner.TestRunnerType) {
                case TestRunnerType.Resident:
                    testRunnerKey.SetValue("TypeName_Resident", testRunner.TypeName);
                    break;
                default:
                    setValue(testRunnerKey, "TypeName", testRunner.TypeName);
                    break;
            }
            // The clause text comes from TargetFrameworkInfo.ToString, and the value name carries
            // the resolution mode. None and Hybrid both use the plain name, and "*" is written
            // when there is no framework.
            var targetFramework = testRunner.TargetFramework;
            if (targetFramework != null) {
                var targetFrameworkAssemblyName = targetFramework.ToString();
                switch (testRunner.TargetResolution) {
                    case TargetResolution.Reference:
                        testRunnerKey.SetValue("TargetFrameworkAssemblyName_Reference", targetFrameworkAssemblyName);
                        break;
                    case TargetResolution.Directory:
                        testRunnerKey.SetValue("TargetFrameworkAssemblyName_Directory", targetFrameworkAssemblyName);
                        break;
                    default:
                        testRunnerKey.SetValue("TargetFrameworkAssemblyName", targetFrameworkAssemblyName);
                        break;
                }
            } else {
                testRunnerKey.SetValue("TargetFrameworkAssemblyName", "*");
            }

            // Unknown writes nothing, so a later read leaves the field at its default.
            switch (testRunner.ApartmentState) {
                case ApartmentState.STA:
                    testRunnerKey.SetValue("ApartmentState", "STA");
                    break;
                case ApartmentState.MTA:
                    testRunnerKey.SetValue("ApartmentState", "MTA");
                    break;
            }

            setValue(testRunnerKey, "Application", testRunner.Application);
            setValue(testRunnerKey, "Application86", testRunner.Application86);
            setValue(testRunnerKey, "ApplicationName", testRunner.ApplicationName);
        }

        /// <summary>
        /// Null is skipped because RegistryKey.SetValue rejects a null value.
        /// </summary>
        static void setValue(Microsoft.Win32.RegistryKey key, string name, string value) {
            if (value != null) {
                key.SetValue(name, value);
            }
        }

        /// <summary>
        /// testRunnerName is the subkey name: it becomes the friendly name when FriendlyName is
        /// absent, and the target framework clause when no framework value exists.
        /// </summary>
        public static TestRunnerInfo Create(RegistryKey testRunnerKey, string testRunnerName) {
            var friendlyName = (string)testRunnerKey.GetValue("FriendlyName", testRunnerName);
            var assemblyPath = (string)testRunnerKey.GetValue("AssemblyPath");

            // TypeName_Resident wins over TypeName; with neither, the runner is still returned,
            // with a null type name and type None.
            var residentTypeName = (string)testRunnerKey.GetValue("TypeName_Resident");
            string typeName;
            var testRunnerType = TestRunnerType.None;
            if (residentTypeName != null) {
                typeName = residentTypeName;
                testRunnerType = TestRunnerType.Resident;
            } else {
                var appDomainTypeName = (string)testRunnerKey.GetValue("TypeName");
                if (appDomainTypeName != null) {
                    typeName = appDomainTypeName;
                    testRunnerType = TestRunnerType.AppDomain;
                } else {
                    typeName = null;
                }
            }
            // The default value holds the priority: missing or empty gives -1, which sorts ahead
            // of 0. Non-numeric text is traced and the runner is dropped by returning null, while
            // a number too large for int throws OverflowException, which is not caught here.
            var priorityValue = (string)testRunnerKey.GetValue(null);
            int priority;
            if ((priorityValue == null) || (priorityValue.Length == 0)) {
                priority = -1;
            } else {
                try {
                    priority = int.Parse(priorityValue);
                } catch (FormatException) {
                    System.Diagnostics.Trace.WriteLine("Expected an integer not '" + priorityValue + "' at '" + testRunnerKey.Name + "'");
                    return null;
                }
            }

            var targetFrameworkAssemblyName = (string)testRunnerKey.GetValue("TargetFrameworkAssemblyName");
            var targetFrameworkDirectory = (string)testRunnerKey.GetValue("TargetFrameworkAssemblyName_Directory");
            var targetFrameworkReference = (string)testRunnerKey.GetValue("TargetFrameworkAssemblyName_Reference");
            TargetFrameworkInfo targetFramework;
            TargetResolution targetResolution;
            // Precedence is _Directory, then _Reference, then the plain value. For example, a key
            // named "nunit.framework, Version=2.2" with none of these values uses its own name as
            // the clause in Hybrid mode, and a plain value of "*" gives no framework and None.
            if (targetFrameworkDirectory != null) {
                targetFramework = toTargetFramework(targetFrameworkDirectory);
                targetResolution = TargetResolution.Directory;
            } else if (targetFrameworkReference != null) {
                targetFramework = toTargetFramework(targetFrameworkReference);
                targetResolution = TargetResolution.Reference;
            } else switch (targetFrameworkAssemblyName) {
                case null:
                    targetFramework = toTargetFramework(testRunnerName);
                    targetResolution = TargetResolution.Hybrid;
                    break;
                case "*":
                    targetFramework = null;
                    targetResolution = TargetResolution.None;
                    break;
                default:
                    targetFramework = toTargetFramework(targetFrameworkAssemblyName);
                    targetResolution = TargetResolution.Hybrid;
                    break;
            }
            var testRunner = new TestRunnerInfo(
                friendlyName,
                assemblyPath,
                typeName,
                testRunnerType,
                targetFramework,
                targetResolution,
                priority
            );
            // get apartment state
            var apartmentStateLabel = (string)testRunnerKey.GetValue("ApartmentState");
            if (apartmentStateLabel != null) {
                // The label is parsed case-sensitively. An unknown label throws, and neither
                // addTestRunners nor LoadTestRunners catches it, so one bad key stops the whole
                // load.
                testRunner.ApartmentState = (ApartmentState)Enum.Parse(typeof(ApartmentState), apartmentStateLabel);
            }
            testRunner.RuntimeVersion = (string)testRunnerKey.GetValue("RuntimeVersion");
            testRunner.Application = (string)testRunnerKey.GetValue("Application");
            testRunner.Application86 = (string)testRunnerKey.GetValue("Application86");
            testRunner.ApplicationName = (string)testRunnerKey.GetValue("ApplicationName");
            testRunner.ApplicationRuntimeVersion = (string)testRunnerKey.GetValue("ApplicationRuntimeVersion");
            return testRunner;
        }

        static TargetFrameworkInfo toTargetFramework(string targetFrameworkAssemblyName) {
            return new TargetFrameworkInfo(targetFrameworkAssemblyName);
        }

        /// <summary>
        /// Both path fields receive the same argument: Create passes the registry text as stored,
        /// and Load passes the resolved full path.
        /// </summary>
        public TestRunnerInfo(string name, string assemblyFullPath, string typeName, TestRunnerType testRunnerType, TargetFrameworkInfo targetFramework, TargetResolution targetResolution, int priority) {
            Name = name;
            AssemblyPath = assemblyFullPath;
            AssemblyFullPath = assemblyFullPath;
            TypeName = typeName;
            TestRunnerType = testRunnerType;
            TargetFramework = targetFramework;
            TargetResolution = targetResolution;
            Priority = priority;
        }

        /// <summary>
        /// Orders by Priority ascending, then by Name with culture-sensitive string comparison, so
        /// (-1, "B") sorts before (0, "A"), which sorts before (0, "C"). A non-TestRunnerInfo
        /// argument throws InvalidCastException.
        /// </summary>
        int IComparable.CompareTo(object y) {
            var that = (TestRunnerInfo)y;
            var comparison = Priority.CompareTo(that.Priority);
            if (comparison == 0) {
                comparison = Name.CompareTo(that.Name);
            }
            return comparison;
        }
    }
}
