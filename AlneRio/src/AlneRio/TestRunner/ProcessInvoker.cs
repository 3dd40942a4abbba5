using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace AlneRio.TestRunner {
	/// <summary>
	/// Starts the host program (AlneRio.TestRunner.Host.exe, beside this assembly), which calls a static
	/// method, public or not, with string arguments in a new process. The command line is
	/// "assembly" "type" "method" then one argument per parameter: "+value", or "-" for null.
	/// 32-bit and any-CPU start the same host; under Mono the host is started through "mono --debug",
	/// so stack traces carry file and line.
	/// </summary>
	public class ProcessInvoker : IDisposable {
		public const string HostFileName = "AlneRio.TestRunner.Host.exe";

		ProcessStartInfo startInfo;

		public ProcessInvoker(bool is32bit, string workingDirectory, MethodInfo staticMethod, object[] args) {
			if (!staticMethod.IsStatic)
				throw new ArgumentException("The method must be static: " + staticMethod.Name, "staticMethod");

			string hostPath = Path.Combine(Path.GetDirectoryName(new Uri(typeof(ProcessInvoker).Assembly.CodeBase).LocalPath), HostFileName);
			StringBuilder arguments = new StringBuilder();
			appendQuoted(arguments, new Uri(staticMethod.DeclaringType.Assembly.CodeBase).LocalPath);
			appendQuoted(arguments, staticMethod.DeclaringType.FullName);
			appendQuoted(arguments, staticMethod.Name);
			foreach (object arg in args) {
				if (arg == null) arguments.Append(" -");
				else appendQuoted(arguments, "+" + arg);
			}

			if (Type.GetType("Mono.Runtime") != null) {
				startInfo = new ProcessStartInfo("mono", "--debug " + quote(hostPath) + arguments);
			} else {
				startInfo = new ProcessStartInfo(hostPath, arguments.ToString().TrimStart());
			}
			startInfo.UseShellExecute = false;
			if (workingDirectory != null)
				startInfo.WorkingDirectory = workingDirectory;
		}

		public ProcessStartInfo StartInfo {
			get { return startInfo; }
		}

		static void appendQuoted(StringBuilder arguments, string arg) {
			arguments.Append(' ').Append(quote(arg));
		}

		/// <summary>
		/// Quotes as Windows' command line does (backslashes are doubled only before a quote), which
		/// Mono's own parsing reads back the same way.
		/// </summary>
		static string quote(string arg) {
			StringBuilder quoted = new StringBuilder("\"");
			int backslashes = 0;
			foreach (char c in arg) {
				if (c == '\\') { backslashes++; continue; }
				if (c == '"') quoted.Append('\\', backslashes * 2 + 1);
				else quoted.Append('\\', backslashes);
				backslashes = 0;
				quoted.Append(c);
			}
			quoted.Append('\\', backslashes * 2);
			return quoted.Append('"').ToString();
		}

		public void Dispose() {
		}
	}
}
