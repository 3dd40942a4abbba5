// Stand-in for Visual Studio's IDE (devenv.exe): the program.
//   devenv.exe [solution.sln] [/addin <file.AddIn>]... [/log] [/version <n>] [command]...
// Without /addin it loads every *.AddIn file beside itself and in ~/.config/Microsoft/MSEnvShared/Addins. Each further argument is one command; without any it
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
			string version = null;
			for (int i = 0; i < args.Length; i++)
			{
				if ((args[i] == "/addin" || args[i] == "-addin") && i + 1 < args.Length) addInFiles.Add(args[++i]);
				else if ((args[i] == "/version" || args[i] == "-version") && i + 1 < args.Length) version = args[++i];
				else if (args[i] == "/log" || args[i] == "-log") Trace.Listeners.Add(new TextWriterTraceListener(Console.Error));
				else if (args[i].EndsWith(".sln", StringComparison.OrdinalIgnoreCase) && solution == null) solution = args[i];
				else commands.Add(args[i]);
			}
			if (addInFiles.Count == 0)
			{
				addInFiles.AddRange(Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.AddIn"));
				// and those in the user's shared add-in folder, as Visual Studio
				string userAddIns = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "MSEnvShared", "Addins");
				if (Directory.Exists(userAddIns)) addInFiles.AddRange(Directory.GetFiles(userAddIns, "*.AddIn"));
			}

			Console.Out.Flush();
			TextWriter output = TextWriter.Synchronized(Console.Out);
			Ide ide = new Ide(output);
			if (version != null) ide.Version = version; // e.g. 8.0: Visual Studio 2005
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
