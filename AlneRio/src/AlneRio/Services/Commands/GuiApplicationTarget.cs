/*
 * Launches the GUI of a configured test runner for the selected project's built assembly. The
 * constructor looks up the runner by name and decides once whether the command is available;
 * QueryStatus hides it when it is not. Exec uses services fetched when the component is sited and
 * picks the runner executable, an x86 variant for 32-bit assemblies when one is configured. It
 * then prepares environment variables for the mocking service and the runtime version, and starts
 * the process with the assembly path as its argument. Problems are written to the output window
 * rather than thrown.
 */
using System;
using EnvDTE;
using Process = System.Diagnostics.Process;
using TortaTec.EnvDte;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

using AlneRio.Configuration;

using TortaTec.ManagedAddIns;
using TortaTec.ManagedAddIns.Services;
using System.Runtime.InteropServices;
using System.Reflection;

namespace AlneRio.Services.Commands
{
    public class GuiApplicationTarget : Component, IDTCommandTarget, IDynamicCommand
    {        
        /// <summary>
        /// Matched against both a runner's ApplicationName and its Name by
        /// Utilities.FindTestRunner.
        /// </summary>
        private readonly string applicationName;

        /// <summary>
        /// Computed only in the constructor, so later configuration changes do not affect it.
        /// </summary>
        private bool isAvailable;

        private DTE dte;
        private TypeMockService typeMockService;
        private OutputWindowService outputWindowService;
        private AnyCpuService anyCpuService;
        
        public GuiApplicationTarget(string applicationName)
        {
            this.applicationName = applicationName;
            
            TestRunnerInfo testRunnerInfo = Utilities.FindTestRunner(applicationName);
            isAvailable = checkAvailable(testRunnerInfo);
        }
        
        /// <summary>
        /// The runner must be configured with an application, and the current runtime must be at
        /// least the runner's RuntimeVersion when one is set. When no ApplicationRuntimeVersion is
        /// configured, an existing application file must also be readable as a .NET assembly. A
        /// missing application file does not make the command unavailable here; startGuiApplication
        /// reports it at launch.
        /// </summary>
        private static bool checkAvailable(TestRunnerInfo testRunnerInfo)
        {
            // Check applicationName exists
            if (testRunnerInfo == null)
            {
                return false;
            }
            // Check we have an application
            if (testRunnerInfo.Application == null)
            {
                return false;
            }
            
            // Check we have a high enough version of the .NET runtime
            string systemVersion = RuntimeEnvironment.GetSystemVersion();
            
            // Version compares component by component, so v2.0.50727 counts as newer than
            // v1.1.4322.
            if (testRunnerInfo.RuntimeVersion != null && 
                toVersion(systemVersion) < toVersion(testRunnerInfo.RuntimeVersion))
            {
                return false;
            }

            // Conditionally check application can actually run
            if (testRunnerInfo.ApplicationRuntimeVersion == null && 
                testRunnerInfo.Application != null && 
                File.Exists(testRunnerInfo.Application) && 
                !isCompatibleAssembly(testRunnerInfo.Application))
            {
                return false; 
            }

            return true;
        }

        public void QueryStatus(string CmdName, EnvDTE.vsCommandStatusTextWanted NeededText, ref EnvDTE.vsCommandStatus StatusOption, ref object CommandText)
        {
            // An unavailable command is made invisible rather than just disabled.
            if (!Available)
            {
                StatusOption = vsCommandStatus.vsCommandStatusInvisible | vsCommandStatus.vsCommandStatusSupported;
            }
            else
            {
                StatusOption = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
            }
        }

        public void Exec(string CmdName, EnvDTE.vsCommandExecOption ExecuteOption, ref object VariantIn, ref object VariantOut, ref bool handled) 
        {
            handled = true;

            startGuiApplication();
        }

        public bool Available
        {
            get { return isAvailable; }
        }

        /// <summary>
        /// Removes one leading "v" so the text parses as a System.Version; "v1.1.4322" becomes
        /// 1.1.4322. Any other format goes straight to the Version constructor.
        /// </summary>
        private static Version toVersion(string version)
        {
            // 'v1.1.4322' to '1.1.4322'
            if (version.StartsWith("v")) 
            {
                version = version.Substring(1);
            }
            return new Version(version);
        }

        /// <summary>
        /// Services are resolved when the component is sited and cached in fields, and
        /// startGuiApplication uses them from there.
        /// </summary>
        public override ISite Site 
        {
            get { return base.Site; }
            set 
            {
                base.Site = value;

                if (value != null)
                {
                    this.dte = (DTE)GetService(typeof(DTE));
                    this.typeMockService = (TypeMockService)GetService(typeof(TypeMockService));
                    this.outputWindowService = (OutputWindowService)GetService(typeof (OutputWindowService));
                    this.anyCpuService = (AnyCpuService) GetService(typeof(AnyCpuService));
                }
            }
        }

        private void startGuiApplication() 
        {
            // Each early exit writes its reason to the output window and starts nothing.
            Project project = ProjectUtils.SelectedProject(dte);
            if (project == null)
            {
                outputWindowService.TextWriter.WriteLine("Please select a project.");
                return;
            }
            
            string assemblyPath = ProjectUtils.GetAssemblyPath(project);
            if (assemblyPath == null)
            {
                outputWindowService.TextWriter.WriteLine("Couldn't find assembly for project: " + project.Name);
                return;
            }
            IWarningListener warningListener = new TextWriterWarningListener(outputWindowService.TextWriter);
            // This overload looks the runner up while test frameworks for the project are
            // registered, unlike the constructor's lookup.
            TestRunnerInfo testRunnerInfo = Utilities.FindTestRunner(applicationName, project);
            if (testRunnerInfo == null)
            {
                warningListener.WriteLine("Couldn't find test runner GUI for: " + applicationName);
                return;
            }
            
            string application = findApplication(testRunnerInfo, assemblyPath);

            if (application == null)
            {
                outputWindowService.TextWriter.WriteLine("Couldn't find GUI application to launch.");
            }
            else if (!File.Exists(application))
            {
                outputWindowService.TextWriter.WriteLine("Couldn't find GUI application at:");
                outputWindowService.TextWriter.WriteLine(application);
            }
            else
            {
                // The assembly path is quoted so a path with spaces stays a single argument.
                // UseShellExecute must be false for the EnvironmentVariables changes below to
                // reach the new process.
                ProcessStartInfo psi = new ProcessStartInfo(application, "\"" + assemblyPath + "\"");
                psi.UseShellExecute = false;

                // Hands the child's environment variables to the mocking service before launch.
                typeMockService.DynamicallyDisable(psi.EnvironmentVariables, project, warningListener);

                // Set runtime version if required
                string frameworkVersion = FrameworkVersionUtilities.GetFrameworkVersion(project, RuntimeEnvironment.GetSystemVersion(), warningListener);

                // Take a runner runtime of v2.0.50727. A project on v1.1.4322 is older, so the
                // launch goes ahead only if the runner's runtime is found installed. A project on
                // v4.0.30319 is newer, so ComPlus_Version forces the child onto the project's
                // runtime. An equal version sets nothing. Without a runner runtime, the project's
                // version is always set.
                if (testRunnerInfo.ApplicationRuntimeVersion != null)
                {
                    if (toVersion(frameworkVersion) < toVersion(testRunnerInfo.ApplicationRuntimeVersion))
                    {
                        if (!isRuntimeAvailable(testRunnerInfo.ApplicationRuntimeVersion))
                        {
                            warningListener.WriteLine("This application requires .NET " + testRunnerInfo.ApplicationRuntimeVersion + " to run.");
                            return;
                        }
                    }
                    else if (toVersion(frameworkVersion) > toVersion(testRunnerInfo.ApplicationRuntimeVersion))
                    {
                        // Ignore framework version and force runtime
                        psi.EnvironmentVariables["ComPlus_Version"] = frameworkVersion;
                    }
                }
                else
                {
                    // If not on the system framework then set runtime
                    psi.EnvironmentVariables["ComPlus_Version"] = frameworkVersion;
                }

                Process.Start(psi);
            }
        }

        /// <summary>
        /// Looks for mscorlib.dll in a sibling of the current runtime's directory named after the
        /// version. For example, runtime directory ...\Framework\v2.0.50727\ with "v1.1.4322"
        /// checks ...\Framework\v2.0.50727\..\v1.1.4322\mscorlib.dll.
        /// </summary>
        private static bool isRuntimeAvailable(string runtimeVersion)
        {
            string runtimeDirectory = RuntimeEnvironment.GetRuntimeDirectory();
            runtimeDirectory = Path.Combine(runtimeDirectory, @"..\" + runtimeVersion);
            string mscorlibPath = Path.Combine(runtimeDirectory, "mscorlib.dll");

            return File.Exists(mscorlibPath);
        }

        private string findApplication(TestRunnerInfo testRunnerInfo, string assemblyPath)
        {
            // The x86 executable is chosen only when the runner configures one and the assembly is
            // 32-bit; otherwise the default application is returned, which may be null.
            bool is32Bit = anyCpuService.Is32Bit(assemblyPath);

            // Do we prefer the 86 app
            if (testRunnerInfo.Application86 != null && is32Bit)
            {
                return testRunnerInfo.Application86;
            }

            return testRunnerInfo.Application;
        }

        /// <summary>
        /// A file is compatible when its assembly name can be read. A BadImageFormatException makes
        /// it incompatible, while other exceptions propagate.
        /// </summary>
        private static bool isCompatibleAssembly(string assemblyFile)
        {
            AssemblyName assemblyName = null;
            try
            {
                assemblyName = AssemblyName.GetAssemblyName(assemblyFile);
            }
            catch (BadImageFormatException)
            {}
            return assemblyName != null;
        }

        public class Utilities
        {
            /// <summary>
            /// The AutoRegisterFrameworks scope is disposed as soon as the lookup returns.
            /// </summary>
            public static TestRunnerInfo FindTestRunner(string applicationName, EnvDTE.Project project)
            {
                using (new TestRunner.AutoRegisterFrameworks(project))
                {
                    return FindTestRunner(applicationName);                    
                }
            }

            /// <summary>
            /// Reads the configuration afresh on each call. Returns the first runner, in
            /// configuration order, whose ApplicationName or Name equals the argument exactly and
            /// case-sensitively, or null when none does.
            /// </summary>
            public static TestRunnerInfo FindTestRunner(string applicationName)
            {
                AlneRioConfiguration configuration = new AlneRioConfiguration();
                foreach (TestRunnerInfo testRunnerInfo in configuration.TestRunners)
                {
                    if (testRunnerInfo.ApplicationName == applicationName)
                    {
                        return testRunnerInfo;
                    }
                    if (testRunnerInfo.Name == applicationName)
                    {
                        return testRunnerInfo;
                    }
                }
                return null;
            }
        }
       
    }
}
