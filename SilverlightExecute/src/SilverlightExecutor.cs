/*
 * Runs an executable assembly inside the browser plug-in runtime. Execute writes a host page, its
 * script and a package next to the file; the package holds the proxy application and the folder's
 * matching assemblies. It then loads the page in a WebBrowser and turns the page script's return
 * value into the exit code. Execute comes before Dispose, which deletes the generated files even
 * after an early return.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using SilverlightExecute.TestRunner;

namespace SilverlightExecute
{
  internal class SilverlightExecutor : IDisposable
  {
    private string exeFile;
    private string[] args;
    private int exitCode;

    private string htmlFile;
    private string scriptFile;
    private string proxyApplicationFile;
    private AssemblyName assemblyName;

    /// <summary>
    /// With args, documentCompleted calls TestMethodWithArgs; the one-argument constructor leaves
    /// args null, which selects TestMethod.
    /// </summary>
    public SilverlightExecutor(string exeFile, string[] args)
      : this(exeFile)
    {
      this.args = args;
    }

    public SilverlightExecutor(string exeFile)
    {
      // Resolved against the current directory now, so Execute's GetDirectoryName gives the folder
      // where the generated files are written.
      this.exeFile = Path.GetFullPath(exeFile);
    }

    public int Execute()
    {
      // The version is also passed to XapFile, so nothing is built without it; each failure before
      // file generation returns 1.
      Version version = SilverlightRegistry.FindVersion();

      if (version == null)
      {
        Console.WriteLine("Couldn't find Silverlight version");
        return 1;
      }

      if (!File.Exists(exeFile))
      {
        Console.WriteLine("Couldn't find file '" + exeFile + "'");
        return 1;
      }

      try
      {
        assemblyName = AssemblyName.GetAssemblyName(exeFile);
      }
      catch (Exception exception)
      {
        Console.WriteLine(exception.Message);
        return 1;
      }

      string outputPath = Path.GetDirectoryName(exeFile);

      // HTML file
      string htmlFileName = "Default.html";
      htmlFile = Path.Combine(outputPath, htmlFileName);
      ResourceUtilities.Copy(GetType(), htmlFileName, htmlFile);

      // Script file
      string scriptFileName = "Silverlight.js";
      scriptFile = Path.Combine(outputPath, scriptFileName);
      ResourceUtilities.Copy(GetType(), scriptFileName, scriptFile);

      // ProxyApplication.xap
      string proxyApplicationFileName = "SilverlightExecute.ProxyApplication.xap";
      proxyApplicationFile = Path.Combine(outputPath, proxyApplicationFileName);

      // Clears a package left from an earlier run before XapFile writes a new one at this path.
      if (File.Exists(proxyApplicationFile))
      {
        File.Delete(proxyApplicationFile);
      }

      // The using block closes the package before the browser loads the page that references it.
      using (XapFile xapFile = new XapFile(
        proxyApplicationFile,
        "SilverlightExecute.ProxyApplication",
        "SilverlightExecute.ProxyApplication.App",
        version))
      {
        string proxyApplicationAssemblyFileName = "SilverlightExecute.ProxyApplication.dll";

        using (Stream proxyApplicationAssemblyStream = GetType().Assembly.GetManifestResourceStream(
          GetType(),
          proxyApplicationAssemblyFileName))
        {
          xapFile.AddAssembly(proxyApplicationAssemblyStream, proxyApplicationAssemblyFileName);
        }

        // The executable lies in this folder, so these scans add it along with its dependencies.
        foreach (string assemblyFile in Directory.GetFiles(outputPath, "*.dll"))
        {
          addAssembly(xapFile, assemblyFile);
        }

        foreach (string assemblyFile in Directory.GetFiles(outputPath, "*.exe"))
        {
          addAssembly(xapFile, assemblyFile);
        }
      }

      using (WebBrowser webBrowser = new WebBrowser())
      {
        webBrowser.Navigate(htmlFile);
        // The handler fires while Application.Run pumps messages, and its Application.Exit ends
        // that loop.
        webBrowser.DocumentCompleted += documentCompleted;

        Application.Run();
      }

      return exitCode;
    }

    /// <summary>
    /// Packages only assemblies whose ImageRuntimeVersion equals this string; files that fail to
    /// load are traced and skipped.
    /// </summary>
    private static void addAssembly(XapFile xapFile, string assemblyFile)
    {
      try
      {
        Assembly assembly = Assembly.LoadFile(assemblyFile);

        if (assembly.ImageRuntimeVersion == "v2.0.50727")
        {
          string fileName = Path.GetFileName(assemblyFile);
          xapFile.AddAssembly(assemblyFile, fileName);
        }
      }
      catch (Exception exception)
      {
        System.Diagnostics.Trace.WriteLine(exception.Message + ": " + assemblyFile);
      }
    }

    private void documentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
    {
      try
      {
        Application.DoEvents();
        WebBrowser webBrowser = (WebBrowser) sender;
        object result;

        if (args == null)
        {
          result = webBrowser.Document.InvokeScript(
            "TestMethod",
            new object[] { assemblyName.ToString() });

          exitCode = Convert.ToInt32(result);
        }
        else
        {
          // For args { "a", "b" } the script receives "a|b".
          string argsString = string.Join("|", args);

          result = webBrowser.Document.InvokeScript(
            "TestMethodWithArgs",
            new object[]
            {
              assemblyName.ToString(),
              argsString,
            });

          exitCode = Convert.ToInt32(result);
        }
      }
      catch (Exception exception)
      {
        // Any script or conversion failure gives exit code 1; Exit still runs, so Execute returns.
        System.Diagnostics.Trace.WriteLine(exception);
        exitCode = 1;
      }

      Application.Exit();
    }

    public void Dispose()
    {
      // Fields stay null if Execute returned early; File.Exists is false for null, so they are
      // skipped, and a failed delete is only traced.
      string[] filesToDelete =
      {
        htmlFile,
        scriptFile,
        proxyApplicationFile,
      };

      foreach (string fileToDelete in filesToDelete)
      {
        if (File.Exists(fileToDelete))
        {
          try
          {
            File.Delete(fileToDelete);
          }
          catch (Exception exception)
          {
            System.Diagnostics.Trace.WriteLine(exception.Message + ": " + fileToDelete);
          }
        }
      }
    }
  }
}
