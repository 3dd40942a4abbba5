/*
 * Writes test failures and their stack traces to a Visual Studio output pane. The first frame that
 * resolves to a source file becomes a task-list item that jumps to that file and line; if no frame
 * resolves, the last line becomes an item tied to the test name. The DTE and pane come either from
 * the constructor or from the container's services when the component is sited. The pane position
 * just before a file-linked error is remembered, so MoveToLastError can return to it until
 * ClearLastError drops it.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using EnvDTE;
using TortaTec.EnvDte;
using TortaTec.ManagedAddIns.Services;
using static AlneRio.Services.TestRunner.VSUtils;

namespace AlneRio.Services
{
	public class ErrorListService : Component
	{
		private DTE dte;
		private OutputWindowPane outputWindowPane;
		/// <summary>
		/// When set, test-linked task items are written as plain text instead.
		/// </summary>
		private bool crashWorkaround;
		/// <summary>
		/// Set only by outputTaskItemFile, and null after ClearLastError or before any file-linked
		/// error.
		/// </summary>
		private EditPoint lastErrorEditPoint;

		public ErrorListService(DTE dte, OutputWindowPane outputWindowPane, bool crashWorkaround)
		{
			this.dte = dte;
			this.outputWindowPane = outputWindowPane;
			this.crashWorkaround = crashWorkaround;
		}

		public ErrorListService()
		{
		}

		public override ISite Site
		{
			get { return base.Site; }
			set
			{
				base.Site = value;

				if (value != null)
				{
					dte = (DTE)GetService(typeof(DTE));
					// A DTE version of 9.0 or lower turns the workaround on. For example, "9.0"
					// gives true and "10.0" gives false.
					crashWorkaround = new Version(dte.Version) <= new Version(9, 0);
					OutputWindowService outputWindowService = (OutputWindowService)GetService(typeof(OutputWindowService));
					outputWindowPane = outputWindowService.OutputWindowPane;
				}
			}
		}

		public void WriteStackTrace(string description, string stackTrace, string testName)
		{
			// The trim is assigned back, so a null or whitespace-only trace produces a single
			// test-linked item carrying just the description.
			if (stackTrace == null || (stackTrace = stackTrace.TrimEnd()) == "")
			{
				outputTaskItemTest(description, testName, description);
				return;
			}

			writeLine(description);
			string[] projectDirs = getProjectDirs(dte.Solution);
			string fullDescription = description + Environment.NewLine + stackTrace;

			bool errorWritten = false;
			// Splitting only on '\n' leaves any '\r' at line ends, and the TrimEnd below removes
			// it.
			string[] lines = stackTrace.Split('\n');

			for (int i = 0; i < lines.Length; i++)
			{
				string line = lines[i];
				line = line.TrimEnd();

				bool formatted;
				TestRunner.VSUtils.StackFrame frame;
				// When formatted comes back true, frame supplies the file name and line number
				// used for the task item.
				string stackFrame = "\t" + Provider.GetVisualStudioStackFrame(line, projectDirs, out formatted, out frame);

				// Only one task item is produced per trace, and continue keeps that line from also
				// being written as plain text. For a three-line trace whose second line formats,
				// lines one and three are plain and line two is the file item.
				if (!errorWritten)
				{
					if (formatted)
					{
						string fileName = frame.FileName;
						int lineNumber = frame.LineNumber;
						outputTaskItemFile(stackFrame, fileName, lineNumber, fullDescription);
						errorWritten = true;
						continue;
					}

					if (i == lines.Length - 1)
					{
						outputTaskItemTest(stackFrame, testName, fullDescription);
						errorWritten = true;
						continue;
					}
				}

				writeLine(stackFrame);
			}
		}

		/// <summary>
		/// Collects the directories of projects whose Kind matches one of the two listed values. A
		/// project that throws while being read is traced and skipped.
		/// </summary>
		private static string[] getProjectDirs(Solution solution)
		{
			ArrayList projectDirs = new ArrayList();

			Project[] projects = ProjectUtils.FindProjectsInSolution(solution);

			foreach (Project project in projects)
			{
				try
				{
					switch (project.Kind)
					{
						case "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}":
						case "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}":
							string fullName = project.FileName;
							string projectDir = Path.GetDirectoryName(fullName);
							projectDirs.Add(projectDir);
							break;
					}
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex);
				}
			}

			return (string[])projectDirs.ToArray(typeof(string));
		}

		private void outputTaskItemFile(string text, string fileName, int lineNumber, string fullDescription)
		{
			// The edit point is taken before the item is written, so it marks where this error's
			// line begins.
			saveLastErrorEditPoint();
			outputWindowPane.OutputTaskItemString(text + Environment.NewLine, vsTaskPriority.vsTaskPriorityHigh, "AlneRioFile", vsTaskIcon.vsTaskIconUser, fileName, lineNumber, fullDescription, true);
		}

		private void outputTaskItemTest(string text, string testName, string fullDescription)
		{
			if (crashWorkaround)
				writeLine(text);
			else
				outputWindowPane.OutputTaskItemString(text + Environment.NewLine, vsTaskPriority.vsTaskPriorityHigh, "AlneRioTest", vsTaskIcon.vsTaskIconUser, testName, 0, fullDescription, true);
		}

		private void writeLine(string text)
		{
			outputWindowPane.OutputString(text + Environment.NewLine);
		}

		private void saveLastErrorEditPoint()
		{
			try
			{
				outputWindowPane.ForceItemsToTaskList();
				lastErrorEditPoint = outputWindowPane.TextDocument.EndPoint.CreateEditPoint();
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}

		public void ClearLastError()
		{
			lastErrorEditPoint = null;
		}

		public void MoveToLastError()
		{
			try
			{
				// With no remembered error this does nothing, and any failure is traced rather
				// than thrown.
				if (lastErrorEditPoint == null) return;
				outputWindowPane.ForceItemsToTaskList();
				outputWindowPane.TextDocument.Selection.MoveToPoint(lastErrorEditPoint, false);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}

		public bool ActivePointAtEndOfDocument
		{
			// Reads the pane's live selection on each call.
			get { return outputWindowPane.TextDocument.Selection.ActivePoint.AtEndOfDocument; }
		}
	}
}
