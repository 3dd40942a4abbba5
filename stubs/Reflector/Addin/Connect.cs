// Stand-in for .NET Reflector (Reflector.exe): Reflector Pro's Visual Studio add-in, the class that
// ReflectorService.Utilities.RegisterApplication registers. It adds its command Reflector_JumpToDefinition with a
// button at the top of the editor's context menu ("Code Window"), and nothing more.
using System;
using EnvDTE;
using Extensibility;
using Microsoft.VisualStudio.CommandBars;

namespace RedGate.Reflector.Addin
{
	public class Connect : IDTExtensibility2
	{
		public const string CommandName = "Reflector_JumpToDefinition";

		public void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
		{
			DTE dte = (DTE) Application;
			AddIn addIn = (AddIn) AddInInst;
			Command command;
			try
			{
				command = dte.Commands.Item(addIn.ProgID + "." + CommandName, -1);
			}
			catch (ArgumentException)
			{
				object[] contexts = new object[0];
				command = dte.Commands.AddNamedCommand(addIn, CommandName, "Jump To Definition in .NET Reflector", "Opens the definition in .NET Reflector", true, 0, ref contexts, 0);
			}
			command.AddControl(((CommandBars) dte.CommandBars)["Code Window"], 1);
		}

		public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
		{
		}

		public void OnAddInsUpdate(ref Array custom)
		{
		}

		public void OnStartupComplete(ref Array custom)
		{
		}

		public void OnBeginShutdown(ref Array custom)
		{
		}
	}
}
