using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using EnvDTE;

namespace AlneRio.Reflector
{
	/// <summary>
	/// What VisualStudioPackage asks of the Visual Studio that started Reflector: find it by its main window
	/// handle, toggle a breakpoint on a function, and open source code (by cref, through the add-in's GoToCref
	/// command, or by file and position).
	/// </summary>
	internal class VisualStudioUtilities
	{
		/// <summary>The add-in's command that opens the code element of the cref it is given.</summary>
		public const string GoToCrefCommand = "AlneRio.AlneRioAddIn.GoToCref";

		private const string DTEMonikerPrefix = "!VisualStudio.DTE";

		[DllImport("ole32.dll")]
		private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable prot);

		[DllImport("ole32.dll")]
		private static extern int CreateBindCtx(int reserved, out IBindCtx ppbc);

		private VisualStudioUtilities()
		{
		}

		/// <summary>Removes the breakpoints on the function, or sets one when it has none.</summary>
		public static void ToggleBreakpoint(DTE dte, string qualifiedFunction)
		{
			bool removed = false;
			foreach (Breakpoint breakpoint in dte.Debugger.Breakpoints)
			{
				if (breakpoint.FunctionName == qualifiedFunction)
				{
					breakpoint.Delete();
					removed = true;
				}
			}
			if (!removed)
				dte.Debugger.Breakpoints.Add(qualifiedFunction);
		}

		/// <summary>Runs the add-in's GoToCref command with the cref; it throws when the cref isn't in the solution.</summary>
		public static void GoToSourceCode(DTE dte, string cref)
		{
			dte.ExecuteCommand(GoToCrefCommand, cref);
		}

		/// <summary>Opens the file and puts the caret at the line and column (1-based).</summary>
		public static void GoToSourceCode(DTE dte, string file, int line, int col)
		{
			dte.ItemOperations.OpenFile(file, Constants.vsViewKindCode);
			TextDocument document = (TextDocument) dte.ActiveDocument.Object("TextDocument");
			document.Selection.MoveToLineAndOffset(line, col, false);
		}

		/// <summary>
		/// The Visual Studio in the Running Object Table whose main window has the handle; null when there is none
		/// (and where there is no Running Object Table: ole32 is Windows only).
		/// </summary>
		public static DTE FindDTEByWindowHandle(int hwnd)
		{
			try
			{
				using (new MessageFilter())
				{
					IRunningObjectTable rot;
					IBindCtx bindCtx;
					IEnumMoniker monikers;
					Marshal.ThrowExceptionForHR(GetRunningObjectTable(0, out rot));
					Marshal.ThrowExceptionForHR(CreateBindCtx(0, out bindCtx));
					rot.EnumRunning(out monikers);

					IMoniker[] moniker = new IMoniker[1];
					while (monikers.Next(1, moniker, IntPtr.Zero) == 0)
					{
						string displayName;
						moniker[0].GetDisplayName(bindCtx, null, out displayName);
						if (!displayName.StartsWith(DTEMonikerPrefix))
							continue;

						object value;
						rot.GetObject(moniker[0], out value);
						DTE dte = value as DTE;
						if (dte != null && dte.MainWindow.HWnd == hwnd)
							return dte;
					}
				}
			}
			catch (DllNotFoundException)
			{
			}
			catch (EntryPointNotFoundException)
			{
			}
			return null;
		}
	}
}
