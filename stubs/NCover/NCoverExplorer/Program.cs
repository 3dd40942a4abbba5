// Stand-in for NCoverExplorer.exe, NCover's coverage viewer: `NCoverExplorer "file.xml" ["file2.xml" ...] [//tdnet]`.
// Instead of a window it prints each coverage file it was given and the modules that file names; a file it
// can't read is reported and ends it with exit code 1.
using System;
using System.Xml;

static class Program {
	static int Main(string[] args) {
		int exitCode = 0;
		foreach (string arg in args) {
			if (arg.StartsWith("//")) continue;
			try {
				XmlDocument coverage = new XmlDocument();
				coverage.Load(arg);
				Console.WriteLine("NCoverExplorer: " + arg);
				foreach (XmlElement module in coverage.SelectNodes("/coverage/module"))
					Console.WriteLine("  module " + module.GetAttribute("assembly"));
			}
			catch (Exception exception) {
				Console.Error.WriteLine("NCoverExplorer: can't open " + arg + ": " + exception.Message);
				exitCode = 1;
			}
		}
		return exitCode;
	}
}
