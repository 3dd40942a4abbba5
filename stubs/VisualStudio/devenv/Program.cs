// Stand-in for Visual Studio's IDE (devenv.exe): the program.
//   devenv.exe [solution.sln] [/addin <file.AddIn>]... [/log] [command]...
// Without /addin it loads every *.AddIn file beside itself. Each further argument is one command; without any it
// reads commands from standard input until quit or its end. Type help for the commands.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace DevEnv
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			List<string> addInFiles = new List<string>();
			List<string> commands = new List<string>();
			string solution = null;
			for (int i = 0; i < args.Length; i++)
			{
				if ((args[i] == "/addin" || args[i] == "-addin") && i + 1 < args.Length) addInFiles.Add(args[++i]);
				else if (args[i] == "/log" || args[i] == "-log") Trace.Listeners.Add(new TextWriterTraceListener(Console.Error));
				else if (args[i].EndsWith(".sln", StringComparison.OrdinalIgnoreCase) && solution == null) solution = args[i];
				else commands.Add(args[i]);
			}
			if (addInFiles.Count == 0)
				addInFiles.AddRange(Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.AddIn"));

			Console.Out.Flush();
			TextWriter output = TextWriter.Synchronized(Console.Out);
			Ide ide = new Ide(output);
			if (solution != null) ide.OpenSolution(solution);
			Shell shell = new Shell(ide, Shell.DefaultSetupStateFile);
			shell.LoadAddIns(addInFiles);

			if (commands.Count > 0)
			{
				foreach (string command in commands)
					if (!shell.Execute(command)) return 0;
				shell.Quit();
				return 0;
			}
			string line;
			while ((line = Console.In.ReadLine()) != null)
				if (!shell.Execute(line)) return 0;
			shell.Quit();
			return 0;
		}
	}
}
