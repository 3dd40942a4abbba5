/*
 * Command-line entry that takes the assembly path and the test's cref and returns the executor's
 * code. It returns 1 for missing arguments and -3 for any unhandled exception.
 */
namespace SilverlightExecute.TestRunner
{
	using System;

	public class EntryPoint
	{
		/// <summary>
		/// The WebBrowser control the executor hosts needs a single-threaded apartment.
		/// </summary>
		[STAThread]
		private static int Main(string[] args)
		{
			try {
				if (args.Length < 2) {
					Console.WriteLine("Please specify a .NET assembly and cref.");
					return 1;
				}

				string assemblyFile = args[0];
				string cref = args[1];
				using (SilverlightExecutor executor = new SilverlightExecutor(assemblyFile, cref)) {
					return executor.Execute();
				}
			} catch (Exception ex) {
				System.Diagnostics.Trace.WriteLine(ex);
				return -3;
			}
		}
	}
}
