// Stand-in for .NET Reflector (Reflector.exe): a plain program without a window. It reads the configuration named by
// /configuration:"file" (Reflector.cfg: [AddInManager] the packages to load, [AssemblyManager] the assemblies to open),
// loads the packages (IPackage.Load with its services), then takes commands: RemoteController's, through the file
// RemoteController.CommandFile(handle) (the handle it prints as "Window: n"), and typed ones on standard input
// (select <cref>, load <file>, bars, click <button>, quit). It writes what it does on standard output.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using Reflector.CodeModel;

namespace Reflector.StandIn
{
	internal class Program
	{
		/// <summary>
		/// Reflector is a Windows Forms program with a main window, but this runs no message loop:
		/// it reads typed commands from standard input until end of input or "quit", and Close
		/// still runs from the finally block if a command throws.
		/// </summary>
		[STAThread]
		private static int Main(string[] args)
		{
			string configuration = null;
			foreach (string arg in args)
				if (arg.StartsWith("/configuration:", StringComparison.OrdinalIgnoreCase))
					configuration = arg.Substring("/configuration:".Length).Trim('"');

			Application application = new Application(Console.Out);
			if (configuration != null)
				application.Configure(configuration);
			application.Listen();
			try
			{
				string line;
				while ((line = Console.In.ReadLine()) != null)
					if (!application.Type(line.Trim()))
						break;
			}
			finally
			{
				application.Close();
			}
			return 0;
		}
	}

	/// <summary>The stand-in Reflector: its services, loaded packages and assemblies, and the selected item.</summary>
	internal class Application : IServiceProvider, IAssemblyBrowser
	{
		private readonly TextWriter output;
		private readonly AssemblyManager assemblyManager = new AssemblyManager();
		private readonly AssemblyCache assemblyCache = new AssemblyCache();
		private readonly CommandBarManager commandBarManager = new CommandBarManager();
		private readonly ArrayList packages = new ArrayList();
		/// <summary>
		/// The process id serves as the handle, whereas Reflector's RemoteController is given the
		/// handle of Reflector's main window; the same number names the command file and is printed
		/// as "Window: n".
		/// </summary>
		private readonly IntPtr handle = new IntPtr(System.Diagnostics.Process.GetCurrentProcess().Id);
		private object activeItem;
		private Timer timer;
		private long read;

		public Application(TextWriter output)
		{
			this.output = output;
		}

		public object ActiveItem { get { return activeItem; } }
		public IAssemblyManager AssemblyManager { get { return assemblyManager; } }

		/// <summary>
		/// Only these four service types give an object; any other type gives null here, whereas
		/// Reflector also offers services such as its window manager and language manager.
		/// </summary>
		public object GetService(Type serviceType)
		{
			if (serviceType == typeof(IAssemblyBrowser)) return this;
			if (serviceType == typeof(IAssemblyManager)) return assemblyManager;
			if (serviceType == typeof(IAssemblyCache)) return assemblyCache;
			if (serviceType == typeof(ICommandBarManager)) return commandBarManager;
			return null;
		}

		/// <summary>Reads the configuration: loads its packages, then opens its assemblies.</summary>
		public void Configure(string path)
		{
			output.WriteLine("Configuration: " + path);
			Hashtable sections = ReadConfiguration(path);
			foreach (string package in (ArrayList) sections["[AddInManager]"] ?? new ArrayList())
				LoadPackage(package);
			foreach (string assembly in (ArrayList) sections["[AssemblyManager]"] ?? new ArrayList())
				LoadAssembly(assembly);
		}

		/// <summary>Reflector.cfg: "[Section]" lines, each followed by its entries (quoted paths here).</summary>
		public static Hashtable ReadConfiguration(string path)
		{
			Hashtable sections = new Hashtable();
			ArrayList entries = null;
			foreach (string raw in File.ReadAllLines(path))
			{
				string line = raw.Trim();
				if (line.StartsWith("[") && line.EndsWith("]"))
					sections[line] = entries = new ArrayList();
				else if (line.Length > 0 && entries != null)
					entries.Add(Environment.ExpandEnvironmentVariables(line.Trim('"')));
			}
			return sections;
		}

		public void LoadPackage(string path)
		{
			try
			{
				foreach (Type type in Assembly.LoadFrom(path).GetTypes())
				{
					if (!typeof(IPackage).IsAssignableFrom(type) || type.IsAbstract)
						continue;
					IPackage package = (IPackage) Activator.CreateInstance(type, true);
					package.Load(this);
					packages.Add(package);
					output.WriteLine("Package: " + type.FullName + " (" + path + ")");
				}
			}
			catch (Exception x)
			{
				output.WriteLine("Package not loaded: " + path + ": " + x.Message);
			}
		}

		public void LoadAssembly(string path)
		{
			if (!File.Exists(path))
			{
				output.WriteLine("Assembly not found: " + path);
				return;
			}
			try
			{
				assemblyManager.Load(Path.GetFullPath(path));
				output.WriteLine("Assembly: " + path);
			}
			catch (Exception x)
			{
				output.WriteLine("Assembly not loaded: " + path + ": " + x.Message);
			}
		}

		/// <summary>Selects the declaration a cref (T:, M:, P:, E:, F:) names in the loaded assemblies.</summary>
		public void Select(string cref)
		{
			object item = Find(cref);
			if (item == null)
			{
				output.WriteLine("Not found: " + cref);
				return;
			}
			activeItem = item;
			output.WriteLine("Selected: " + cref);
		}

		/// <summary>
		/// The declaration that a cref names: the type by its full name, then the member by name; of several
		/// overloads, the one whose parameter list reads as the cref's ("(System.Int32,System.String)").
		/// </summary>
		public object Find(string cref)
		{
			if (cref == null || cref.Length < 3 || cref[1] != ':')
				return null;
			string name = cref.Substring(2);
			string parameters = "";
			int paren = name.IndexOf('(');
			if (paren >= 0)
			{
				parameters = name.Substring(paren);
				name = name.Substring(0, paren);
			}
			string typeName = name, memberName = null;
			if (cref[0] != 'T')
			{
				int dot = name.LastIndexOf('.');
				if (dot < 0) return null;
				typeName = name.Substring(0, dot);
				memberName = name.Substring(dot + 1).Replace('#', '.');
			}
			foreach (AssemblyModel assembly in assemblyManager.Assemblies)
			{
				TypeModel type = findType(assembly.Module, assembly.Module.Types, typeName);
				if (type == null)
					continue;
				if (memberName == null)
					return type;
				IEnumerable members = cref[0] == 'M' ? (IEnumerable) type.Methods : cref[0] == 'P' ? (IEnumerable) type.Properties
					: cref[0] == 'E' ? (IEnumerable) type.Events : (IEnumerable) type.Fields;
				MemberModel found = null;
				foreach (MemberModel member in members)
				{
					int tick = memberName.IndexOf("``", StringComparison.Ordinal);
					if (member.Name != (tick < 0 ? memberName : memberName.Substring(0, tick)))
						continue;
					if (found == null || parameterList(member.Member) == parameters)
						found = member;
				}
				if (found != null)
					return found;
			}
			return null;
		}

		private static TypeModel findType(ModuleModel module, IEnumerable types, string name)
		{
			foreach (TypeModel type in types)
			{
				string full = type.Type.FullName.Replace('+', '.');
				if (full == name)
					return type;
				if (name.StartsWith(full + ".", StringComparison.Ordinal))
				{
					TypeModel nested = findType(module, type.NestedTypes, name);
					if (nested != null)
						return nested;
				}
			}
			return null;
		}

		private static string parameterList(MemberInfo member)
		{
			ParameterInfo[] parameters = member is PropertyInfo ? ((PropertyInfo) member).GetIndexParameters()
				: member is MethodBase ? ((MethodBase) member).GetParameters() : new ParameterInfo[0];
			if (parameters.Length == 0)
				return "";
			string[] names = new string[parameters.Length];
			for (int i = 0; i < parameters.Length; i++)
				names[i] = (parameters[i].ParameterType.FullName ?? parameters[i].ParameterType.Name).Replace('+', '.').Replace("&", "@");
			return "(" + String.Join(",", names) + ")";
		}

		/// <summary>The command bar of the selected item's kind, as Reflector shows it on a right click.</summary>
		public CommandBar ActiveCommandBar()
		{
			string kind = activeItem is IMethodDeclaration ? "Method" : activeItem is ITypeDeclaration ? "Type"
				: activeItem is IFieldDeclaration ? "Field" : activeItem is IPropertyDeclaration ? "Property"
				: activeItem is IEventDeclaration ? "Event" : null;
			return kind == null ? null : commandBarManager.Find("Browser." + kind + "Declaration");
		}

		/// <summary>Clicks a button of the selected item's command bar (its text without '&amp;').</summary>
		public void Click(string text)
		{
			CommandBar bar = ActiveCommandBar();
			if (bar != null)
				foreach (object item in bar.List)
				{
					Button button = item as Button;
					if (button == null || button.ToString() != text)
						continue;
					try
					{
						button.Click(button, EventArgs.Empty);
					}
					catch (Exception x)
					{
						output.WriteLine("Error: " + x.Message);
					}
					return;
				}
			output.WriteLine("No button: " + text);
		}

		/// <summary>One typed command; false to quit.</summary>
		public bool Type(string line)
		{
			int space = line.IndexOf(' ');
			string command = space < 0 ? line : line.Substring(0, space);
			string argument = space < 0 ? "" : line.Substring(space + 1).Trim();
			lock (this)
			{
				switch (command)
				{
					case "": break;
					case "quit": return false;
					case "load": LoadAssembly(argument); break;
					case "select": Select(argument); break;
					case "click": Click(argument); break;
					case "bars":
						CommandBar bar = ActiveCommandBar();
						output.WriteLine("Command bar: " + (bar == null ? "(none)" : String.Join(" | ", Array.ConvertAll(bar.List.ToArray(), o => o.ToString()))));
						break;
					default: output.WriteLine("Unknown command: " + command); break;
				}
			}
			output.Flush();
			return true;
		}

		/// <summary>Takes RemoteController's commands from its file, polled every 100 ms.</summary>
		public void Listen()
		{
			string file = RemoteController.CommandFile(handle);
			File.WriteAllText(file, "");
			output.WriteLine("Window: " + handle);
			output.Flush();
			timer = new Timer(delegate { poll(file); }, null, 100, 100);
		}

		private void poll(string file)
		{
			lock (this)
			{
				string[] lines;
				using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					if (stream.Length <= read)
						return;
					stream.Position = read;
					string text = new StreamReader(stream).ReadToEnd();
					int end = text.LastIndexOf('\n') + 1;
					read += System.Text.Encoding.UTF8.GetByteCount(text.Substring(0, end));
					lines = text.Substring(0, end).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
				}
				foreach (string line in lines)
				{
					string[] parts = line.Split(new char[] { '\t' }, 2);
					string value = parts.Length > 1 ? parts[1] : "";
					// Every command whose name starts with Select goes to Select, whichever
					// declaration kind the name gives; the value is read as a cref, so its own
					// prefix (T:, M:, P:, E:, F:) decides the kind.
					if (parts[0] == "LoadAssembly") LoadAssembly(value);
					else if (parts[0] == "UnloadAssembly") assemblyManager.Unload(value);
					else if (parts[0].StartsWith("Select")) Select(value);
					else output.WriteLine("Unknown remote command: " + parts[0]);
				}
				output.Flush();
			}
		}

		public void Close()
		{
			if (timer != null) timer.Dispose();
			foreach (IPackage package in packages) package.Unload();
			File.Delete(RemoteController.CommandFile(handle));
		}
	}
}
