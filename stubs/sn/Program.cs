// Stand-in for sn.exe, the .NET SDK's strong-name tool, for the switches AlneRio passes: `sn -Vr <assembly|*>`
// (skip strong-name verification) and `sn -Vu <assembly|*>` (verify again). It keeps the skipped names, one a line,
// in sn.skip beside this program, as sn keeps them in the registry; nothing here verifies strong names.
using System;
using System.Collections.Generic;
using System.IO;

static class Program {
	static int Main(string[] args) {
		if (args.Length != 2 || (args[0] != "-Vr" && args[0] != "-Vu")) {
			Console.Error.WriteLine("sn: usage: sn -Vr <assembly> | sn -Vu <assembly>");
			return 1;
		}
		string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sn.skip");
		List<string> skipped = new List<string>(File.Exists(file) ? File.ReadAllLines(file) : new string[0]);
		skipped.Remove(args[1]);
		if (args[0] == "-Vr") skipped.Add(args[1]);
		File.WriteAllLines(file, skipped.ToArray());
		Console.WriteLine(args[0] == "-Vr"
			? "Verification entry added for assembly '" + args[1] + "'"
			: "Verification entry for assembly '" + args[1] + "' unregistered");
		return 0;
	}
}
