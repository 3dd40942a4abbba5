// Stand-in for NCover.Console.exe, NCover's command-line profiler. It takes the command line NCover takes:
//   NCover.Console <program> [arguments] //x <coverage file> [//ea <attributes>] [//p <project>] [//a <a;b> | //ias <a[.]b;c>]
//   NCover.Console //r <settings file>        (NCover 1.3: CommandLineExe, CommandLineArgs, Assemblies, CoverageFile)
// runs the program (its output and exit code pass through) and writes the coverage file: NCover's <coverage>
// root with the start and end time and one <module> per assembly it was told to cover. It has no profiler, so the
// modules carry no methods or sequence points.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;

static class Program {
	static int Main(string[] args) {
		string program = null, arguments = null, coverageFile = null, assemblies = "", project = null;
		if (args.Length == 2 && args[0] == "//r") {
			XmlDocument settings = new XmlDocument();
			settings.Load(args[1]);
			program = settings.SelectSingleNode("//CommandLineExe").InnerText;
			arguments = settings.SelectSingleNode("//CommandLineArgs").InnerText;
			assemblies = settings.SelectSingleNode("//Assemblies").InnerText;
			coverageFile = settings.SelectSingleNode("//CoverageFile").InnerText;
		}
		else {
			List<string> command = new List<string>();
			for (int i = 0; i < args.Length; i++) {
				if (!args[i].StartsWith("//")) { command.Add(args[i]); continue; }
				string name = args[i];
				string value = i + 1 < args.Length ? args[++i] : "";
				switch (name) {
					case "//x": coverageFile = value; break;
					case "//p": project = value; break;
					case "//a": assemblies = value; break;
					case "//ias": assemblies = value.Replace("[.]", "."); break;
				}
			}
			if (command.Count == 0) {
				Console.Error.WriteLine("NCover.Console: no program to profile.");
				return 1;
			}
			program = command[0];
			StringBuilder quoted = new StringBuilder();
			for (int i = 1; i < command.Count; i++)
				quoted.Append(i > 1 ? " " : "").Append(Quote(command[i]));
			arguments = quoted.ToString();
		}
		if (coverageFile == null) coverageFile = "Coverage.xml";

		DateTime start = DateTime.Now;
		ProcessStartInfo startInfo = new ProcessStartInfo(program, arguments);
		startInfo.UseShellExecute = false;
		int exitCode;
		using (Process process = Process.Start(startInfo)) {
			process.WaitForExit();
			exitCode = process.ExitCode;
		}

		using (XmlWriter writer = XmlWriter.Create(coverageFile, new XmlWriterSettings { Indent = true })) {
			writer.WriteStartElement("coverage");
			writer.WriteAttributeString("profilerVersion", "stand-in");
			writer.WriteAttributeString("driverVersion", "stand-in");
			writer.WriteAttributeString("startTime", start.ToString("s"));
			writer.WriteAttributeString("measureTime", DateTime.Now.ToString("s"));
			if (project != null) writer.WriteAttributeString("project", project);
			foreach (string assembly in assemblies.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
				writer.WriteStartElement("module");
				writer.WriteAttributeString("assembly", assembly);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}
		Console.WriteLine("Coverage file: " + coverageFile);
		return exitCode;
	}

	// Quotes as Windows' command line does, which Mono reads back the same way.
	static string Quote(string arg) {
		StringBuilder quoted = new StringBuilder("\"");
		int backslashes = 0;
		foreach (char c in arg) {
			if (c == '\\') { backslashes++; continue; }
			quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
			backslashes = 0;
			quoted.Append(c);
		}
		return quoted.Append('\\', backslashes * 2).Append('"').ToString();
	}
}
