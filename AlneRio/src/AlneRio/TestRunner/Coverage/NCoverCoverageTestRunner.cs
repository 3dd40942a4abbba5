/*
 * Runs a test assembly under the NCover console profiler in a child process and collects the
 * coverage XML it writes. RunStarted empties the per-solution coverage directory and the list of
 * coverage files. Each Run call finds an NCover install, chooses the assemblies to cover, and
 * builds a command line in which NCover launches a host process. That host process calls
 * OutOfProc.Run, which reports results back through remoting URLs. RunFinnished opens every
 * collected coverage file in the NCover explorer at once. Abort can kill the child while Run is
 * waiting, through the shared testRunnerProcess field.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using AlneRio.Options;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using AlneRio.Services;
using AlneRio.Services.TestRunner;
using AlneRio.TestRunner.Framework;
using AlneRio.TestRunner.Server;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace AlneRio.TestRunner.Coverage {
    public class NCoverCoverageTestRunner : Component, IProjectTestRunner, ITestRunnerListener, IDynamicTestRunner {
        private const string COVERAGE_EXTENSION = ".xml";

        [DllImport("kernel32.dll", SetLastError=true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetEnvironmentVariable(string lpName, string lpValue);

        /// <summary>
        /// Delegates entirely to the explorer application wrapper.
        /// </summary>
        public bool Available {
            get { return ncoverExplorerApplication.IsAvailable; }
        }

        /// <summary>
        /// Non-null only while Run is waiting on the NCover process, so Abort has something to
        /// kill. It is disposed and cleared in runOutOfProc's finally block.
        /// </summary>
        private Process testRunnerProcess;
        private EnvDTE.Project currentProject;
        private NCoverExplorerApplication ncoverExplorerApplication = new NCoverExplorerApplication();
        /// <summary>
        /// Coverage file paths gathered across Run calls between RunStarted and RunFinnished.
        /// </summary>
        private ArrayList coverageFiles = new ArrayList();

        public object CurrentProject {
            set { currentProject = (EnvDTE.Project) value; }
        }

        /// <summary>
        /// Returns null when no NCover is found, when there are no assemblies to cover, or when the
        /// launch fails. Otherwise it returns runOutOfProc's result.
        /// </summary>
        public TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath) {
            // The framework version drives both the choice of NCover install and the
            // ComPlus_Version handed to the child. Warnings go to the trace listener.
            string frameworkVersion = FrameworkVersionUtilities.GetFrameworkVersion(currentProject, RuntimeEnvironment.GetSystemVersion(), new TraceWarningListener(traceListener));

            NCoverEnvironment environment = new NCoverEnvironment();
            NCoverInfo ncoverInfo = NCoverUtilities.FindPreferredNCover(environment, frameworkVersion);
            if (ncoverInfo == null) {
                // Gives a more specific hint when the host runtime is v1.0.3705 and .NET 2.0 is
                // missing.
                if (RuntimeEnvironment.GetSystemVersion() == "v1.0.3705" && !environment.IsDotNet2Available()) {
                    traceListener.WriteLine("NCover can be used with VS2002 if .NET 2.0 is installed.", "INFO");
                    return null;
                }
                traceListener.WriteLine("Couldn't find installed version of NCover.", "INFO");
                return null;
            }
            
            string assemblyPathDir = Path.GetDirectoryName(assemblyPath);
            // A CoverAssemblies option overrides scanning. Only a null option triggers the
            // recursive PDB scan; an empty configured list also ends at the PDB message below.
            string[] assemblyNames = new OptionPageProperties(@"Software\TortaTec\AlneRio.NET\Options").CoverAssemblies;
            if (assemblyNames == null) {
                string[] assemblies = findAssembliesToCover(assemblyPathDir);
                assemblyNames = getAssemblyNames(assemblies);
            }

            if (assemblyNames.Length == 0) {
                traceListener.WriteLine("NCover only works with assemblies that have PDB information.", "INFO");
                return null;
            }

            string coverageFile = getCoverageFile(ncoverInfo, assemblyPath);
            // Removes a stale file so that the File.Exists check after the run reflects only this
            // run.
            if (File.Exists(coverageFile)) File.Delete(coverageFile);
            // Wraps the caller's listener so that a run in which no test finished can be
            // recognised afterwards.
            CountingTestListener countingTestListener = new CountingTestListener(testListener);

            TestRunResult result = runOutOfProc(countingTestListener, traceListener, assemblyPath, testPath, coverageFile, assemblyNames, ncoverInfo, frameworkVersion);
            // Coverage is kept only if at least one test finished, so an empty run adds nothing
            // for RunFinnished to open.
            if (File.Exists(coverageFile)) {
                if (countingTestListener.TestCount > 0)
                    coverageFiles.Add(coverageFile);
            }
            else
                traceListener.WriteLine("NCover couldn't create a coverage report.", "INFO");

            return result;
        }

        /// <summary>
        /// Example: for C:\bin\Tests.dll with NCover 2.1 or later the name becomes Tests.yyyy-MM-dd
        /// HH_mm_ssZ.xml in the coverage directory. Colons are replaced because they are not
        /// allowed in file names. Older versions always reuse Tests.xml.
        /// </summary>
        private string getCoverageFile(NCoverInfo ncoverInfo, string assemblyPath) {
            string coverageFileName = Path.GetFileNameWithoutExtension(assemblyPath);
            string coverageDirPath = getCoverageDirectory();

            if (ncoverInfo.Version >= new Version("2.1"))
                coverageFileName += '.' + DateTime.Now.ToString("u").Replace(':', '_');

            return Path.Combine(coverageDirPath, coverageFileName + COVERAGE_EXTENSION);
        }

        /// <summary>
        /// Returns full paths of assemblies that have a matching PDB anywhere under dir.
        /// </summary>
        private static string[] findAssembliesToCover(string dir) {
            ArrayList assemblyList = new ArrayList();
            findAssembliesToCover(dir, assemblyList);
            return (string[]) assemblyList.ToArray(typeof(string));
        }

        /// <summary>
        /// For each PDB, a .dll with the same base name wins over an .exe, and a PDB with neither
        /// is skipped. For example, Foo.pdb next to Foo.dll and Foo.exe yields only Foo.dll. Every
        /// subdirectory is then searched recursively.
        /// </summary>
        private static void findAssembliesToCover(string dir, ArrayList assemblyList) {
            foreach (string pdbFile in Directory.GetFiles(dir, "*.pdb")) {
                string baseName = Path.GetFileNameWithoutExtension(pdbFile);
                string dllFile = Path.Combine(dir, baseName + ".dll");
                if (File.Exists(dllFile)) {
                    assemblyList.Add(dllFile);
                    continue;
                }
                string exeFile = Path.Combine(dir, baseName + ".exe");
                if (File.Exists(exeFile)) {
                    assemblyList.Add(exeFile);
                    continue;
                }
            }
            foreach (string subDir in Directory.GetDirectories(dir)) {
                findAssembliesToCover(subDir, assemblyList);
            }
        }

        /// <summary>
        /// Must be MarshalByRefObject because its URL, not the object, is passed to the child
        /// process. The null lease below keeps it reachable for the whole run.
        /// </summary>
        private class CountingTestListener : MarshalByRefObject, ITestListener {
            private int testCount;
            private ITestListener testListener;

            public CountingTestListener(ITestListener testListener) {
                this.testListener = testListener;
            }

            public void TestFinished(TestResultSummary summary) {
                ++testCount;
                testListener.TestFinished(summary);
            }

            public int TestCount {
                get { return testCount; }
            }

            public override object InitializeLifetimeService() {
                return null;
            }
        }

        /// <summary>
        /// Builds and starts the NCover command and blocks until it exits. Nulls are returned for a
        /// failed TypeMock check or a launch error. The ProcessInvoker is always disposed by the
        /// outer finally.
        /// </summary>
        private TestRunResult runOutOfProc(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath, string coverageFile, string[] assemblyNames, NCoverInfo ncoverInfo, string frameworkVersion) {
            // Publishes both listeners under fresh URIs so the child process can call back into
            // this one.
            string testListenerUrl = RemotingServicesUtilities.GetUrl((MarshalByRefObject) testListener);	
            string traceListenerUrl = RemotingServicesUtilities.GetUrl((MarshalByRefObject) traceListener);
	
            // The last argument is null, so the ServerTestRunner in the child gets no config path.
            MethodInfo method = new RunDelegate(OutOfProc.Run).Method;
            object[] methodArgs = new object[] { testListenerUrl, traceListenerUrl, assemblyPath, testPath, null };
            AnyCpuService anyCpuService = (AnyCpuService)GetService(typeof(AnyCpuService));
            bool is32Bit = anyCpuService.Is32Bit(assemblyPath);

            string filePath = Path.Combine(ncoverInfo.InstallDir, "NCover.Console.exe");
            // For a 64-bit assembly and a path containing " (x86)", it tries the same path without
            // that part. For example, C:\Program Files (x86)\NCover\NCover.Console.exe becomes
            // C:\Program Files\NCover\NCover.Console.exe. If that file is missing, it falls back
            // to a 32-bit run.
            if (is32Bit == false && filePath.IndexOf(" (x86)") != -1) {
                string filePath64 = filePath.Replace(" (x86)", "");
                if (File.Exists(filePath64)) {
                    filePath = filePath64;
                }
                else {
                    traceListener.WriteLine("NOTE: NCover Enterprise Edition (64-bit) is required to profile a 64-bit process.", "INFO");
                    traceListener.WriteLine("This version of NCover can be downloaded and a trial key obtained from the following location:", "INFO");
                    traceListener.WriteLine("http://www.ncover.com/download", "INFO");
                    traceListener.WriteLine("", "INFO");
                    traceListener.WriteLine("Executing tests in 32-bit process:", "INFO");
                    traceListener.WriteLine("", "INFO");
                    is32Bit = true;
                }
            }

            // The invoker's FileName and Arguments describe the host process that will call
            // OutOfProc.Run. They are folded into NCover's own command line below, before FileName
            // is replaced.
            ProcessInvoker processInvoker = new ProcessInvoker(is32Bit, null, method, methodArgs);
            try {
                ProcessStartInfo startInfo = processInvoker.StartInfo;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                // Pins the child's runtime version; OutOfProc.Run clears it again inside the child
                // so it does not spread further.
                startInfo.EnvironmentVariables["ComPlus_Version"] = frameworkVersion;
                // When this process runs on .NET 4 or later and NCover is older than 3.2, the
                // child gets the setting that enables the older profiler interface.
                if (Environment.Version.Major >= 4 && ncoverInfo.Version < new Version(3, 2))
                    startInfo.EnvironmentVariables["COMPLUS_ProfAPI_ProfilerCompatibilitySetting"] = "EnableV2Profiler";
                traceListener.WriteLine(string.Format("NCover v{0} - Code Coverage Analysis for .NET - http://ncover.com", ncoverInfo.Version), "INFO");
                traceListener.WriteLine("", "INFO");
                // NCover before 1.5 reads everything from an NCover.Settings file written next to
                // the assembly, and the command line only points to it with //r.
                if (ncoverInfo.Version < new Version("1.5")) {
                    string settingsFile = Path.Combine(Path.GetDirectoryName(assemblyPath), "NCover.Settings");
                    createSettings13(settingsFile, startInfo.FileName, startInfo.Arguments, assemblyNames, coverageFile);
                    startInfo.Arguments = "//r " + '"' + settingsFile + '"';
                }
                else {
                    // From 1.5 on, the quoted host executable and its arguments form the profiled
                    // command. They are followed by //x with the coverage file and //ea with the
                    // attribute names whose members are excluded.
                    string args = '"' + startInfo.FileName + '"' + " " + startInfo.Arguments;
                    const string EXCLUDED_ATTRIBUTES = "CoverageExcludeAttribute;System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute";
                    startInfo.Arguments = string.Format("{0} //x \"{1}\" //ea {2}", args, coverageFile, EXCLUDED_ATTRIBUTES);
                    // //p passes the solution name only for NCover 2.0 and later, and only when a
                    // solution name is available.
                    if (ncoverInfo.Version >= new Version("2.0")) {
                        string solutionName = getSolutionName();
                        if (solutionName != null)
                            startInfo.Arguments += string.Format(" //p \"{0}\"", solutionName);
                    }

                    string assembliesArgument = null;
                    // Example: names Foo.Core and Bar give " //ias Foo[.]Core;Bar" for 3.0.6 or
                    // later, and " //a Foo.Core;Bar" from 1.5 on.
                    if (ncoverInfo.Version >= new Version("3.0.6"))
                        assembliesArgument = " //ias " + string.Join(";", assemblyNames).Replace(".", "[.]");
                    else if (ncoverInfo.Version >= new Version("1.5"))
                        assembliesArgument = " //a " + string.Join(";", assemblyNames);
                    if (assembliesArgument != null) {
                        // The argument limit is 1500 characters before 2.0 and 10000 after. When
                        // the list is longer, no filter is passed and all assemblies get covered.
                        int MAX_ARGS_ASSEMBLIES_SIZE = (ncoverInfo.Version < new Version("2.0")) ? 1500 : 10000;
                        if (assembliesArgument.Length <= MAX_ARGS_ASSEMBLIES_SIZE)
                            startInfo.Arguments += assembliesArgument;
                        else
                            traceListener.WriteLine(string.Format("NOTE: Showing coverage for all assemblies (constraining assembies would have exceeded {0} character limit).", MAX_ARGS_ASSEMBLIES_SIZE), "INFO");
                    }
                }
                // Must come after the original FileName was copied into the arguments or the
                // settings file; setting it earlier would lose the host command.
                startInfo.FileName = filePath;
                startInfo.WorkingDirectory = Path.GetDirectoryName(assemblyPath);
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // block the child.
                startInfo.RedirectStandardOutput = true;

                IWarningListener warningListener = new TraceWarningListener(traceListener);
                // Does nothing unless TypeMock is installed. "Yes" only enables its profiler
                // variables. "Automatic" first checks compatibility and then chains TypeMock with
                // NCover's profiler, and either failure ends the run with null.
                TypeMockUtilities typeMock = TypeMockUtilities.Find(warningListener);
                if (typeMock != null) {
                    TypeMockService typeMockService = (TypeMockService)GetService(typeof(TypeMockService));
                    switch (typeMockService.ReferencesTypeMock(currentProject)) {
                        case TypeMockService.References.No:
                            break;
                        case TypeMockService.References.Yes:
                            TypeMockUtilities.EnableProfiler(startInfo.EnvironmentVariables, false);
                            break;
                        case TypeMockService.References.Automatic:
                            if (!typeMock.IsCompatible(warningListener, ncoverInfo.Version, frameworkVersion, is32Bit))
                                return null;
                            string typeMockProfilerName = TypeMockUtilities.FindNCoverProfilerName(ncoverInfo.Version);
                            if (typeMockProfilerName == null) {
                                warningListener.WriteLine("Couldn\'t find TypeMock profiler name for NCover " + ncoverInfo.Version);
                                return null;
                            }
                            typeMock.RunWithTypeMock(startInfo, typeMockProfilerName, is32Bit, warningListener);
                            break;
                    }
                }

                try {
                    // The profiler COM class is registered only when the install reports a CLSID;
                    // using(null) is legal and simply skips Dispose.
                    RegisterNCover regNCover = null;
                    if (ncoverInfo.ProfilerCLSID != null)
                        regNCover = new RegisterNCover(ncoverInfo.InstallDir, ncoverInfo.ProfilerCLSID, ncoverInfo.ProfilerProgID);
                    using (regNCover) {
                        Trace.WriteLine(startInfo.FileName, "FileName");
                        Trace.WriteLine(startInfo.Arguments, "Arguments");
                        Trace.WriteLine(startInfo.Arguments.Length, "Arguments.Length");
                        testRunnerProcess = Process.Start(startInfo);
                        string output = testRunnerProcess.StandardOutput.ReadToEnd();
                        Trace.WriteLine(output);
                        testRunnerProcess.WaitForExit();
                        // NCover's output reaches the user only on a non-zero exit code; otherwise
                        // it goes to trace output only.
                        if (testRunnerProcess.ExitCode != 0)
                            traceListener.WriteLine(output, "INFO");
                    }
                }
                catch (Exception e) {
                    Trace.WriteLine(e);
                    return null;
                }
                finally {
                    if (testRunnerProcess != null) testRunnerProcess.Dispose();
                    testRunnerProcess = null;
                }
                // Success here means only that the process ran; test outcomes travel through the
                // test listener.
                TestRunResult testRunResult = new TestRunResult();
                testRunResult.IsExecuted = true;
                testRunResult.IsSuccess = true;
                return testRunResult;
            }
            finally {
                if (processInvoker != null) processInvoker.Dispose();
            }
        }

        private delegate void RunDelegate(string testListener, string traceListener, string assemblyPath, string testPath, string testRunnerConfigPath);

        private class OutOfProc {
            /// <summary>
            /// Runs inside the profiled child process: it resolves the two listener proxies from
            /// their URLs and hands them to a ServerTestRunner.
            /// </summary>
            internal static void Run(string testListenerUrl, string traceListenerUrl, string assemblyPath, string testPath, string testRunnerConfigPath) {
                Environment.SetEnvironmentVariable("ComPlus_Version", null);
                RemotingServicesUtilities.EnsureChannelRegistered();
                ITestListener testListener = (ITestListener) Activator.GetObject(typeof(ITestListener), testListenerUrl);
                ITraceListener traceListener = (ITraceListener) Activator.GetObject(typeof(ITraceListener), traceListenerUrl);
                ServerTestRunner testRunner = new ServerTestRunner(testRunnerConfigPath);
                testRunner.Run(testListener, traceListener, assemblyPath, testPath);
            }
        }

        /// <summary>
        /// Fills the template with the host executable, its arguments, the semicolon-joined
        /// assembly names and the coverage file. Any existing settings file is overwritten.
        /// </summary>
        private static void createSettings13(string settingsFile, string commandLineExe, string commandLineArgs, string[] assemblyNames, string coverageFile) {
            string settingsXml = "<ProfilerSettings>\r\n\t<CommandLineExe>{0}</CommandLineExe>\r\n\t<CommandLineArgs>{1}</CommandLineArgs>\r\n\t<WorkingDirectory />\r\n\t<Assemblies>{2}</Assemblies>\r\n\t<CoverageFile>{3}</CoverageFile>\r\n\t<LogFile />\r\n\t<VerboseLog>false</VerboseLog>\r\n\t<NoLog>false</NoLog>\r\n\t<NoXslCopy>false</NoXslCopy>\r\n</ProfilerSettings>";
            string settings = string.Format(settingsXml, commandLineExe, commandLineArgs, string.Join(";",assemblyNames), coverageFile);
            using (StreamWriter writer = new StreamWriter(settingsFile)) {
                writer.Write(settings);
            }
        }


        /// <summary>
        /// Strips directory and last extension, e.g. C:\bin\Foo.Core.dll becomes Foo.Core.
        /// </summary>
        private static string[] getAssemblyNames(string[] assemblyFiles) {
            ArrayList assemblyNames = new ArrayList();
            foreach (string assemblyFile in assemblyFiles) {
                string assemblyName = Path.GetFileNameWithoutExtension(assemblyFile);
                assemblyNames.Add(assemblyName);
            }
            return (string[]) assemblyNames.ToArray(typeof(string));
        }

        /// <summary>
        /// Errors such as a process that has already exited go only to debug output.
        /// </summary>
        public void Abort() {
            try {
                if (testRunnerProcess != null)
                    testRunnerProcess.Kill();
            }
            catch (Exception ex) {
                Debug.WriteLine(ex);
            }
        }

        /// <summary>
        /// Creates the coverage directory if needed, deletes old .xml and .xml.bkp files, and
        /// forgets files from the previous run.
        /// </summary>
        public void RunStarted(object sender, EventArgs e) {
            string coverageDir = getCoverageDirectory();
            clearCoverageDir(coverageDir);
            coverageFiles.Clear();
        }

        /// <summary>
        /// Opens all coverage files of the run together, or only traces when none were kept.
        /// </summary>
        public void RunFinnished(object sender, EventArgs e) {
            if (coverageFiles.Count == 0)
                Trace.WriteLine("No coverage files to open.");
            else
                ncoverExplorerApplication.Open((string[]) coverageFiles.ToArray(typeof(string)));
        }

        private static void clearCoverageDir(string coverageDir) {
            if (!Directory.Exists(coverageDir))
                Directory.CreateDirectory(coverageDir);
            deleteFiles(coverageDir, "*.xml");
            deleteFiles(coverageDir, "*.xml.bkp");
        }

        /// <summary>
        /// A file that cannot be deleted is traced and the remaining files are still tried.
        /// </summary>
        private static void deleteFiles(string coverageDir, string searchPattern) {
            foreach (string fileName in Directory.GetFiles(coverageDir, searchPattern)) {
                try {
                    File.Delete(fileName);
                }
                catch (Exception e) {
                    Trace.WriteLine(e);
                }
            }
        }

        /// <summary>
        /// Temp path plus a fixed subfolder, plus the solution name when a DTE service is
        /// available, so each solution keeps its own coverage files.
        /// </summary>
        private string getCoverageDirectory() {
            string tempPath = Path.GetTempPath();
            string coverageDir = Path.Combine(tempPath, @"TortaTec\AlneRio.NET 2.0\Coverage");
            string solutionName = getSolutionName();
            if (solutionName != null)
                coverageDir = Path.Combine(coverageDir, solutionName);
            return coverageDir;
        }

        /// <summary>
        /// Null when the component has no DTE service.
        /// </summary>
        private string getSolutionName() {
            EnvDTE.DTE dte = (EnvDTE.DTE) GetService(typeof(EnvDTE.DTE));
            if (dte != null)
                return (string) dte.Solution.Properties.Item("Name").Value;
            else
                return null;
        }

        /// <summary>
        /// Registers the NCover profiler as a COM class under the current user's Software\Classes
        /// for the duration of one run. The CLSID key's InprocServer32 points at CoverLib.dll in
        /// the install directory, and the ProgID key maps back to the CLSID. Dispose deletes both
        /// key trees again.
        /// </summary>
        private class RegisterNCover : IDisposable {
            private string clsIdKeyName;
            private string progIdKeyName;

            public RegisterNCover(string installDir, string profilerCLSID, string profilerProgID) {
                clsIdKeyName = @"Software\Classes\CLSID\" + profilerCLSID;
                using (RegistryKey classId = Registry.CurrentUser.CreateSubKey(clsIdKeyName)) {
                    classId.SetValue(null, "NCover Profiler");
                    using (RegistryKey inprocServer32 = classId.CreateSubKey("InprocServer32")) {
                        string profilerDllPath = Path.Combine(installDir, "CoverLib.dll");
                        inprocServer32.SetValue(null, profilerDllPath);
                        inprocServer32.SetValue("ThreadingModel", "Both");
                    }
                }

                progIdKeyName = @"Software\Classes\" + profilerProgID;
                using (RegistryKey progId = Registry.CurrentUser.CreateSubKey(progIdKeyName)) {
                    progId.SetValue(null, "NCover Profiler");
                    using (RegistryKey clsid = progId.CreateSubKey("CLSID")) {
                        clsid.SetValue(null, profilerCLSID);
                    }
                }
            }

            public void Dispose() {
                Registry.CurrentUser.DeleteSubKeyTree(clsIdKeyName);
                Registry.CurrentUser.DeleteSubKeyTree(progIdKeyName);
            }
        }
    }
}
