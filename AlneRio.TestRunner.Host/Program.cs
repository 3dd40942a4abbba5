using System;
using System.Reflection;
using System.Runtime.Remoting.Channels;

namespace AlneRio.TestRunner.Host {
	/// <summary>
	/// The program that ProcessInvoker starts: calls a static method, public or not, with string
	/// arguments. Usage: "assembly" "type" "method" then "+value" (or "-" for null) per parameter.
	/// </summary>
	static class Program {
		static int Main(string[] args) {
			if (args.Length < 3) {
				Console.Error.WriteLine("Usage: AlneRio.TestRunner.Host <assembly> <type> <method> [+arg|-]...");
				return 1;
			}

			object[] parameters = new object[args.Length - 3];
			for (int i = 0; i < parameters.Length; i++) {
				string arg = args[i + 3];
				parameters[i] = arg.StartsWith("+") ? arg.Substring(1) : null;
			}

			Type type = Assembly.LoadFrom(args[0]).GetType(args[1], true);
			MethodInfo method = null;
			foreach (MethodInfo candidate in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) {
				if (candidate.Name == args[2] && candidate.GetParameters().Length == parameters.Length)
					method = candidate;
			}
			if (method == null) {
				Console.Error.WriteLine("Couldn't find static method " + args[1] + "." + args[2] + " with " + parameters.Length + " parameter(s).");
				return 1;
			}

			try {
				method.Invoke(null, parameters);
			} catch (TargetInvocationException e) {
				Console.Error.WriteLine(e.InnerException);
				return -1;
			} finally {
				// Close the method's remoting channels: under Mono, a listener thread still blocked in accept at the
				// runtime's exit can keep the process from ever ending (and so the run that waits for it).
				foreach (IChannel channel in ChannelServices.RegisteredChannels)
					ChannelServices.UnregisterChannel(channel);
			}
			return 0;
		}
	}
}
