// Stand-in for a test framework's GUI application (such as NUnit's nunit.exe): started on a test assembly
//   TestGui.exe <assembly>
// it shows the assembly it was given: writes "TestGui: <assembly>" to standard output, and appends that line to the
// file named by the environment variable TESTGUI_LOG when it is set (the GUI's window, for a caller that can't see it).
using System;
using System.IO;

namespace TestGui
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length == 0)
			{
				Console.Error.WriteLine("Please specify a test assembly.");
				return 1;
			}
			string line = "TestGui: " + args[0] + (File.Exists(args[0]) ? "" : " (not found)");
			Console.WriteLine(line);
			string log = Environment.GetEnvironmentVariable("TESTGUI_LOG");
			if (!string.IsNullOrEmpty(log)) File.AppendAllText(log, line + Environment.NewLine);
			return File.Exists(args[0]) ? 0 : 1;
		}
	}
}
