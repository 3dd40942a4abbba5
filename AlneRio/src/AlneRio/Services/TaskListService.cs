/*
 * Reports test results as task list items and goes from a clicked item to the test's code. Setting
 * Site fetches the DTE, the task list window and its items, and hooks TaskNavigated, so Site must
 * be set before any other member is used. Add stores the test name in the item's file field and,
 * on the first Add since construction or Clear, raises a command that filters the list. Navigation
 * turns that file field back into a cref and opens the matching code element, retrying with a
 * name-only match when the cref has no parameters.
 */
using System;
using System.ComponentModel;
using EnvDTE;
using VSLangProj;
using TortaTec.Xml.Documentation;
using AlneRio.TestRunner;

namespace AlneRio.Services {
	/// <summary>
	/// TaskListService uses the task list to report on test
	/// results.
	/// </summary>
	public class TaskListService : Component {
		/// <summary>Test category.</summary>
		public const string TestCategory = "AlneRioTest";
		/// <summary>File category.</summary>
		public const string FileCategory = "AlneRioFile";
		private const string TaskFilter = "Add-ins and Macros";

		private DTE dte;
		private Window window;
		private TaskList taskList;
		private TaskListEvents taskListEvents;

		/// <summary>
		/// True once the filter command has run since the last Clear, so it is raised only once per
		/// batch of results.
		/// </summary>
		private bool hasNew = false;

		public override ISite Site {
			get { return base.Site; }
			set {
				base.Site = value;
				if (value != null) {
					dte = (DTE)GetService(typeof(DTE));
					window = dte.Windows.Item("{4A9B7E51-AA16-11D0-A8C5-00A0C921A4D2}" /* TaskList */);
					taskList = (TaskList)window.Object;
					taskListEvents = dte.Events.get_TaskListEvents("");
					taskListEvents.TaskNavigated += new _dispTaskListEvents_TaskNavigatedEventHandler(taskListEvents_TaskNavigated);
				}
			}
		}

		/// <summary>Clears all the tasks we have created.</summary>
		public void Clear() {
			// Only items in TestCategory are deleted; items of other categories, FileCategory
			// included, stay.
			foreach (TaskItem taskItem in taskList.TaskItems) {
				if (taskItem.Category == TestCategory)
					taskItem.Delete();
			}
			hasNew = false;
		}

		/// <summary>Adds a new task.</summary>
		/// <param name="description">The task description.</param>
		/// <param name="testName">The test name.</param>
		public void Add(string description, string testName) {
			taskList.TaskItems.Add(
				TestCategory, "", description,
				vsTaskPriority.vsTaskPriorityMedium, vsTaskIcon.vsTaskIconNone,
				false, testName, 0, false, true);
			if (!hasNew) {
				filterTasks();
				hasNew = true;
			}
		}

		private void filterTasks() {
			try {
				object inType = TaskFilter;
				object inFilter = "";
				const string addInsAndMacros = "{1496A755-94DE-11D0-8C3F-00C04FC2AAE2}";
				const int cmdidTaskList = 2200;
				// Failures are only traced, so adding a result never fails because of filtering.
				dte.Commands.Raise(
					addInsAndMacros, cmdidTaskList,
					ref inType, ref inFilter);
			} catch (Exception e) {
				System.Diagnostics.Trace.WriteLine(e);
			}
		}

		/// <summary>Makes sure the task list is visible.</summary>
		public void EnsureVisible() {
			ensureVisible(dte, window);
		}

		private static void ensureVisible(DTE dte, Window window) {
			if (!window.Visible || window.AutoHides) {
				window.Visible = true;
			} else {
				// It doesn't always get focus, for some reason
				Window lastActive = dte.ActiveWindow;
				window.Visible = true;
				lastActive.Visible = true;
			}
		}

		private void taskListEvents_TaskNavigated(TaskItem TaskItem, ref bool NavigateHandled) {
			try {
				// The flag is set before the lookup, so default navigation is suppressed even when
				// finding the test throws.
				NavigateHandled = true;
				string fileName = TaskItem.FileName;
				string test = TestNameUtilities.ToCref(fileName);
				goToCref(dte, test);
			} catch (Exception e) {
				System.Diagnostics.Trace.WriteLine(e);
			}
		}

		private static void goToCref(DTE dte, string cref) {
			var codeElement = findCodeElement(dte, cref);
			if (codeElement == null) {
				// When nothing is found, the missing cref is shown in the highlighted status bar
				// instead of opening a file.
				dte.StatusBar.Text = string.Format("Couldn't find '{0}'", cref);
				dte.StatusBar.Highlight(true);
				return;
			}
			var projectItem = codeElement.ProjectItem;

			projectItem.Open(Constants.vsViewKindCode);
			TextDocument textDocument = (TextDocument)projectItem.Document.Object("TextDocument");

			TextPoint start = codeElement.GetStartPoint(vsCMPart.vsCMPartNavigate);
			textDocument.Selection.MoveToPoint(start, false);

			start.TryToShow(vsPaneShowHow.vsPaneShowCentered);
		}

		static CodeElement findCodeElement(DTE dte, string cref) {
			CodeElement element = CodeElementUtilities.FindCodeElement(dte, cref);
			if (element != null)
				return element;

			// If it has parameters, it must match exactly.  Give
			// up if that fails
			if (hasParameters(cref))
				return null;

			// Try to find one that matches on name and type only
			element = CodeElementUtilities.FindCodeElement(dte, cref, false);
			if (element != null)
				return element;
			return null;
		}

		/// <summary>
		/// A cref counts as having parameters when the parsed XmlName has a non-null parameter
		/// list.
		/// </summary>
		static bool hasParameters(string cref) {
			XmlName xmlName = XmlDocumentationUtilities.ParseXmlName(cref);
			return xmlName.Parameters != null;
		}
	}
}
