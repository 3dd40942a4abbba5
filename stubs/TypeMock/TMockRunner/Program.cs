// Stand-in for TMockRunner.exe, TypeMock Isolator's runner: `TMockRunner [-link <profiler>] [-first] <program> [arguments]`
// runs the program with TypeMock's profiler on (COR_ENABLE_PROFILING, COR_PROFILER) and, with -link, names the
// profiler it is linked with (TMOCK_PROFILER_LINK); its output and exit code pass through. There is no profiler here.
using System;
using System.Diagnostics;
using System.Text;

static class Program {
	static int Main(string[] args) {
		string link = null;
		int i = 0;
		for (; i < args.Length; i++) {
			if (args[i] == "-link" && i + 1 < args.Length) link = args[++i];
			else if (args[i] != "-first") break;
		}
		if (i == args.Length) {
			Console.Error.WriteLine("TMockRunner: no program to run.");
			return 1;
		}
		StringBuilder arguments = new StringBuilder();
		for (int j = i + 1; j < args.Length; j++)
			arguments.Append(j > i + 1 ? " " : "").Append(Quote(args[j]));
		ProcessStartInfo startInfo = new ProcessStartInfo(args[i], arguments.ToString());
		startInfo.UseShellExecute = false;
		startInfo.EnvironmentVariables["COR_ENABLE_PROFILING"] = "0x1";
		startInfo.EnvironmentVariables["COR_PROFILER"] = "{B146457E-9AED-4624-B1E5-968D274416EC}";
		if (link != null) startInfo.EnvironmentVariables["TMOCK_PROFILER_LINK"] = link;
		using (Process process = Process.Start(startInfo)) {
			process.WaitForExit();
			return process.ExitCode;
		}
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
