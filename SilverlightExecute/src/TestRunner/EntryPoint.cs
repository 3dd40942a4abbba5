/*
 * Command-line entry point. The first argument is the executable path. Any further arguments are
 * copied into their own array, which stays null when there are none, and handed to
 * SilverlightExecutor. The result of Execute becomes the process exit code.
 */
using System;
using System.Windows.Forms;

namespace SilverlightExecute.TestRunner
{
  public class EntryPoint
  {
    [STAThread]
    private static int Main(string[] args)
    {
      try
      {
        if (args.Length == 0)
        {
          Console.WriteLine("Please specify a .NET executable file.");
          return 1;
        }

        string exe = args[0];
        string[] argsPassed = null;

        if (args.Length > 1)
        {
          argsPassed = new string[args.Length - 1];
          for (int i = 0; i < argsPassed.Length; i++)
          {
            argsPassed[i] = args[i + 1];
          }
        }

        using (SilverlightExecutor silverlightExecutor = new SilverlightExecutor(exe, argsPassed))
        {
          return silverlightExecutor.Execute();
        }
      }
      catch (Exception exception)
      {
        System.Diagnostics.Trace.WriteLine(exception);
        // Exceptions are traced rather than printed, and the process exits with -3. A missing
        // argument exits with 1 instead.
        return -3;
      }
    }
  }
}
