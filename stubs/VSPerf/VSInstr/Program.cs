// Stand-in for VSInstr.exe, Visual Studio's instrumenting tool: `VSInstr <assembly> [/COVERAGE]`. It keeps the
// original beside the assembly as <assembly>.orig, as VSInstr does, but leaves the assembly itself unchanged (no
// probes). A missing assembly is an error (exit code 1).
using System;
using System.IO;

static class Program {
	static int Main(string[] args) {
		if (args.Length == 0 || !File.Exists(args[0])) {
			Console.Error.WriteLine("VSInstr: no assembly to instrument" + (args.Length == 0 ? "." : ": " + args[0]));
			return 1;
		}
		bool coverage = Array.IndexOf(args, "/COVERAGE") > 0;
		File.Copy(args[0], args[0] + ".orig", true);
		Console.WriteLine("VSInstr: " + args[0] + (coverage ? " instrumented for coverage." : " instrumented for tracing."));
		return 0;
	}
}
