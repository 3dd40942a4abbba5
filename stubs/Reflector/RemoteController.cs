// Stand-in for .NET Reflector's RemoteController (drives a running Reflector window): only the members AlneRio's files
// call. The real one sends its commands as window messages to Reflector's main window; this one appends them, one line
// each ("<command>\t<value>"), to the file that the stand-in Reflector with that window handle reads
// (RemoteController.CommandFile).
using System;
using System.IO;

namespace Reflector
{
	public class RemoteController
	{
		private IntPtr windowHandle;

		public RemoteController(IntPtr windowHandle)
		{
			this.windowHandle = windowHandle;
		}

		/// <summary>The file through which the stand-in Reflector with this window handle takes commands.</summary>
		public static string CommandFile(IntPtr windowHandle)
		{
			return Path.Combine(Path.GetTempPath(), "Reflector." + windowHandle + ".commands");
		}

		private void send(string command, string value)
		{
			string file = CommandFile(windowHandle);
			if (!File.Exists(file))
				throw new InvalidOperationException("No .NET Reflector window " + windowHandle);
			File.AppendAllText(file, command + "\t" + value + Environment.NewLine);
		}

		public void LoadAssembly(string fileName)
		{
			send("LoadAssembly", fileName);
		}

		public void UnloadAssembly(string fileName)
		{
			send("UnloadAssembly", fileName);
		}

		public void SelectTypeDeclaration(string value)
		{
			send("SelectTypeDeclaration", value);
		}

		public void SelectMethodDeclaration(string value)
		{
			send("SelectMethodDeclaration", value);
		}

		public void SelectPropertyDeclaration(string value)
		{
			send("SelectPropertyDeclaration", value);
		}

		public void SelectEventDeclaration(string value)
		{
			send("SelectEventDeclaration", value);
		}

		public void SelectFieldDeclaration(string value)
		{
			send("SelectFieldDeclaration", value);
		}
	}
}
