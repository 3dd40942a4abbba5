/*
 * Runs one test in the browser plug-in runtime. It writes a host page, its script and an
 * application package next to the test assembly, loads the page in a WebBrowser, and calls the
 * page's TestInvoke function. The script's return value becomes the process exit code. Execute
 * must run before Dispose, which deletes the three generated files whether Execute finished or
 * returned early.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using System.IO;

namespace SilverlightExecute.TestRunner
{
	internal class SilverlightExecutor : IDisposable
	{
		private string assemblyFile;
		private string cref;

		private int exitCode = 0;

		private string htmlFile;
		private string scriptFile;
		private string proxyApplicationFile;
		private AssemblyName assemblyName;

		public SilverlightExecutor(string assemblyFile, string cref)
		{
			this.assemblyFile = Path.GetFullPath(assemblyFile);
			this.cref = cref;
		}

		public int Execute()
		{
			// The runtime version also goes into the package manifest, so nothing can be built
			// without it.
			Version runtimeVersion = SilverlightRegistry.FindVersion();
			if (runtimeVersion == null) {
				Console.WriteLine("Couldn't find Silverlight version");
				return 1;
			}

			if (!File.Exists(assemblyFile)) {
				Console.WriteLine("Couldn't find file '" + assemblyFile + "'");
				return 1;
			}

			try {
				// Reads only the assembly's identity; its full name is later passed to the page
				// script.
				assemblyName = AssemblyName.GetAssemblyName(assemblyFile);
			} catch (Exception ex) {
				Console.WriteLine(ex.Message);
				return 1;
			}

			string directory = Path.GetDirectoryName(assemblyFile);

			string htmlFileName = "Default.html";
			htmlFile = Path.Combine(directory, htmlFileName);
			ResourceUtilities.Copy(GetType(), htmlFileName, htmlFile);

			string scriptFileName = "Silverlight.js";
			scriptFile = Path.Combine(directory, scriptFileName);
			ResourceUtilities.Copy(GetType(), scriptFileName, scriptFile);

			string proxyApplicationFileName = "SilverlightExecute.ProxyApplication.xap";
			proxyApplicationFile = Path.Combine(directory, proxyApplicationFileName);
			// XapFile opens with FileMode.CreateNew, which throws if a package from an earlier run
			// is still there.
			if (File.Exists(proxyApplicationFile)) {
				File.Delete(proxyApplicationFile);
			}

			// The package is finished and closed when this block ends, before the browser loads
			// the page that references it.
			using (XapFile xapFile = new XapFile(proxyApplicationFile,
				"SilverlightExecute.ProxyApplication", 
                                "SilverlightExecute.ProxyApplication.App", runtimeVersion)) {
				string proxyApplicationAssembly = "SilverlightExecute.ProxyApplication.dll";
				using (Stream assemblyStream = GetType().Assembly.GetManifestResourceStream(GetType(), proxyApplicationAssembly)) {
					xapFile.AddAssembly(assemblyStream, proxyApplicationAssembly);
				}
				
				// The test assembly itself lies in this directory, so these scans add it along
				// with its dependencies.
				foreach (string dependencyFile in Directory.GetFiles(directory, "*.dll")) {
					addAssembly(xapFile, dependencyFile);
				}
				foreach (string dependencyFile in Directory.GetFiles(directory, "*.exe")) {
					addAssembly(xapFile, dependencyFile);
				}
			}

			using (WebBrowser webBrowser = new WebBrowser()) {
				webBrowser.Navigate(htmlFile);
				// DocumentCompleted is raised while Application.Run pumps messages, so the loop
				// below keeps running until the handler calls Application.Exit.
				webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(documentCompleted);
				Application.Run();
			}

			return exitCode;
		}

		/// <summary>
		/// Loads each candidate to read its ImageRuntimeVersion and packages only those matching
		/// the given string. Files that fail to load, such as DLLs that are not .NET assemblies,
		/// are traced and left out instead of stopping the build.
		/// </summary>
		private static void addAssembly(XapFile xapFile, string assemblyFile)
		{
			try {
				Assembly assembly = Assembly.LoadFile(assemblyFile);
				if (assembly.ImageRuntimeVersion == "v2.0.50727") {
					string fileName = Path.GetFileName(assemblyFile);
					xapFile.AddAssembly(assemblyFile, fileName);
				}
			} catch (Exception ex) {
				System.Diagnostics.Trace.WriteLine(ex.Message + ": " + assemblyFile);
			}
		}

		private void documentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
			// Lets pending messages run before scripting the page.
			Application.DoEvents();
			try {
				WebBrowser webBrowser = (WebBrowser)sender;
				HtmlDocument htmlDocument = webBrowser.Document;
				// The script receives the assembly's full name and the cref; its result, converted
				// to int, becomes the exit code that Execute returns.
				object result = htmlDocument.InvokeScript("TestInvoke", new object[] { assemblyName.ToString(), cref });
				exitCode = Convert.ToInt32(result);
			} catch (Exception ex) {
				System.Diagnostics.Trace.WriteLine(ex);
				exitCode = 1;
			}
			Application.Exit();
		}

		public void Dispose()
		{
			// Fields are still null if Execute returned early; File.Exists returns false for null,
			// so those entries are skipped. A failed delete is only traced, so the remaining files
			// are still removed.
			string[] files = new string[] { htmlFile, scriptFile, proxyApplicationFile };
			foreach (string file in files) {
				if (File.Exists(file)) {
					try {
						File.Delete(file);
					} catch (Exception ex) {
						System.Diagnostics.Trace.WriteLine(ex.Message + ": " + file);
					}
				}
			}
		}
	}
}
