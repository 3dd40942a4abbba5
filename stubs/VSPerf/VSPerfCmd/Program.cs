// Stand-in for VSPerfCmd.exe, Visual Studio's profiler monitor:
//   VSPerfCmd /START:COVERAGE|TRACE|SAMPLE /OUTPUT:<file>   starts a collection (one at a time)
//   VSPerfCmd /SHUTDOWN                                    ends it and writes the output file
// The output file gets VSPerfCmd's extension unless it ends with it (.coverage for COVERAGE, else .vsp). The collection
// between the two calls is kept in VSPerfCmd.monitor beside this program. The file written holds the mode and the
// start and end times (there is no profiler to collect anything else).
using System;
using System.IO;
using System.Xml;

static class Program {
	static int Main(string[] args) {
		string monitor = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VSPerfCmd.monitor");
		string mode = null, output = null;
		bool shutdown = false;
		foreach (string arg in args) {
			string upper = arg.ToUpperInvariant();
			if (upper.StartsWith("/START:")) mode = upper.Substring(7);
			else if (upper.StartsWith("/OUTPUT:")) output = arg.Substring(8);
			else if (upper == "/SHUTDOWN") shutdown = true;
			else {
				Console.Error.WriteLine("VSPerfCmd: unknown switch " + arg);
				return 1;
			}
		}
		if (mode != null) {
			if (File.Exists(monitor)) {
				Console.Error.WriteLine("VSPerfCmd: a monitor is already running.");
				return 1;
			}
			if (output == null) {
				Console.Error.WriteLine("VSPerfCmd: /START needs /OUTPUT.");
				return 1;
			}
			string extension = mode == "COVERAGE" ? ".coverage" : ".vsp";
			if (!output.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) output += extension;
			File.WriteAllLines(monitor, new string[] { mode, output, DateTime.Now.ToString("s") });
			Console.WriteLine("VSPerfCmd: monitor started (" + mode + ") for " + output);
			return 0;
		}
		if (shutdown) {
			if (!File.Exists(monitor)) {
				Console.Error.WriteLine("VSPerfCmd: no monitor is running.");
				return 1;
			}
			string[] collection = File.ReadAllLines(monitor);
			using (XmlWriter writer = XmlWriter.Create(collection[1], new XmlWriterSettings { Indent = true })) {
				writer.WriteStartElement("collection");
				writer.WriteAttributeString("mode", collection[0]);
				writer.WriteAttributeString("startTime", collection[2]);
				writer.WriteAttributeString("endTime", DateTime.Now.ToString("s"));
				writer.WriteEndElement();
			}
			File.Delete(monitor);
			Console.WriteLine("VSPerfCmd: monitor shut down; wrote " + collection[1]);
			return 0;
		}
		Console.Error.WriteLine("VSPerfCmd: usage: /START:<mode> /OUTPUT:<file> | /SHUTDOWN");
		return 1;
	}
}
