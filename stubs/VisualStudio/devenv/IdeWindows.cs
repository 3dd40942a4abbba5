// Stand-in for Visual Studio's IDE (devenv.exe): tool windows, the Output window and its panes, the Task List and the
// status bar, writing what the add-in shows in them to the IDE's output.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using EnvDTE;

namespace DevEnv
{
	public class IdeWindows : Windows
	{
		public const string OutputWindowKind = "{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}";
		public const string TaskListKind = "{4A9B7E51-AA16-11D0-A8C5-00A0C921A4D2}";
		public const string ErrorListKind = "{D78612C7-9962-4B83-95D9-268046DAD23A}";
		public const string SolutionExplorerKind = "{3AE79031-E1BC-11D0-8F78-00A0C9110057}";
		public const string MainWindowKind = "{00000000-0000-0000-0000-000000000000}";

		private readonly List<IdeWindow> windows = new List<IdeWindow>();
		private IdeWindow active;

		public IdeWindows(Ide ide)
		{
			windows.Add(new IdeWindow(this, MainWindowKind, "Microsoft Visual Studio", vsWindowType.vsWindowTypeMainWindow, null));
			windows.Add(new IdeWindow(this, OutputWindowKind, "Output", vsWindowType.vsWindowTypeOutput, new IdeOutputWindow(ide)));
			windows.Add(new IdeWindow(this, TaskListKind, "Task List", vsWindowType.vsWindowTypeTaskList, new IdeTaskList(ide.Output)));
			windows.Add(new IdeWindow(this, ErrorListKind, "Error List", vsWindowType.vsWindowTypeToolWindow, null));
			windows.Add(new IdeWindow(this, SolutionExplorerKind, "Solution Explorer", vsWindowType.vsWindowTypeSolutionExplorer, new IdeSolutionExplorer(ide)));
			active = windows[0];
		}

		public IdeWindow Main { get { return windows[0]; } }
		public IdeWindow Active { get { return active; } set { active = value; } }

		public Window Item(object index)
		{
			// Only an ObjectKind GUID or a caption finds a window here; an integer index, which
			// Visual Studio accepts, throws.
			foreach (IdeWindow window in windows)
				if (string.Equals(window.ObjectKind, index as string, StringComparison.OrdinalIgnoreCase) || window.Caption == index as string) return window;
			throw new ArgumentException("No window " + index);
		}

		public Window CreateToolWindow(AddIn AddInInst, string ProgID, string Caption, string GuidPosition, ref object DocObj)
		{
			throw new NotImplementedException("The stand-in IDE hosts no ActiveX tool windows");
		}
	}

	public class IdeWindow : Window
	{
		private readonly IdeWindows windows;
		private readonly string kind;
		private readonly string caption;
		private readonly vsWindowType type;
		private readonly object obj;

		public IdeWindow(IdeWindows windows, string kind, string caption, vsWindowType type, object obj)
		{
			this.windows = windows;
			this.kind = kind;
			this.caption = caption;
			this.type = type;
			this.obj = obj;
		}

		public string Caption { get { return caption; } }
		public bool Visible { get; set; }
		public bool AutoHides { get { return false; } }
		public object Object { get { return obj; } }
		/// <summary>
		/// Fixed at zero in this stub, unlike Visual Studio, which gives the window's handle.
		/// </summary>
		public int HWnd { get { return 0; } }
		public object TabPicture { get; private set; }
		public string ObjectKind { get { return kind; } }
		public vsWindowType Type { get { return type; } }

		public void SetTabPicture(object Picture)
		{
			TabPicture = Picture;
		}

		/// <summary>Raised when the window becomes the active one.</summary>
		public event EventHandler Activated;

		public void Activate()
		{
			Visible = true;
			windows.Active = this;
			if (Activated != null) Activated(this, EventArgs.Empty);
		}
	}

	public class IdeOutputWindow : OutputWindow
	{
		private readonly IdeOutputWindowPanes panes;

		public IdeOutputWindow(Ide ide)
		{
			panes = new IdeOutputWindowPanes(ide);
		}

		public OutputWindowPanes OutputWindowPanes { get { return panes; } }
	}

	public class IdeOutputWindowPanes : OutputWindowPanes
	{
		private readonly Ide ide;
		private readonly List<IdeOutputWindowPane> panes = new List<IdeOutputWindowPane>();

		public IdeOutputWindowPanes(Ide ide)
		{
			this.ide = ide;
		}

		public OutputWindowPane Item(object index)
		{
			if (index is int && (int) index >= 1 && (int) index <= panes.Count) return panes[(int) index - 1];
			foreach (IdeOutputWindowPane pane in panes)
				if (pane.Name == index as string) return pane;
			throw new ArgumentException("No output window pane " + index);
		}

		public OutputWindowPane Add(string Name)
		{
			IdeOutputWindowPane pane = new IdeOutputWindowPane(ide, this, Name);
			panes.Add(pane);
			return pane;
		}
	}

	/// <summary>Writes each line the add-in outputs as "Name: line".</summary>
	public class IdeOutputWindowPane : OutputWindowPane
	{
		private readonly Ide ide;
		private readonly IdeOutputWindowPanes collection;
		private readonly string name;
		private readonly string guid = System.Guid.NewGuid().ToString("B").ToUpperInvariant();
		private readonly StringBuilder line = new StringBuilder();
		private readonly StringBuilder text = new StringBuilder();
		private readonly List<IdeTaskItem> taskItems = new List<IdeTaskItem>();
		private IdeTextDocument textDocument;

		public IdeOutputWindowPane(Ide ide, IdeOutputWindowPanes collection, string name)
		{
			this.ide = ide;
			this.collection = collection;
			this.name = name;
		}

		public string Name { get { return name; } }
		public string Guid { get { return guid; } }
		public OutputWindowPanes Collection { get { return collection; } }
		public DTE DTE { get { return ide; } }
		/// <summary>What the pane holds since it was last cleared.</summary>
		public string Text { get { return text.ToString(); } }

		/// <summary>
		/// Does nothing in this stub, unlike Visual Studio, which brings the pane forward in the
		/// Output window.
		/// </summary>
		public void Activate()
		{
		}

		/// <summary>Clears the text and, as Visual Studio does, the task items the pane added.</summary>
		public void Clear()
		{
			text.Length = 0;
			lock (taskItems)
			{
				foreach (IdeTaskItem item in taskItems) item.Delete();
				taskItems.Clear();
			}
		}

		public void ForceItemsToTaskList()
		{
		}

		/// <summary>
		/// Besides keeping the text, each completed line also goes to the IDE's output; text after
		/// the last newline waits in the line buffer until a later call ends it.
		/// </summary>
		public void OutputString(string Text)
		{
			lock (line)
			{
				text.Append(Text);
				foreach (char c in Text)
				{
					if (c == '\n')
					{
						ide.Output.WriteLine(name + ": " + line.ToString().TrimEnd('\r'));
						line.Length = 0;
					}
					else line.Append(c);
				}
			}
		}

		/// <summary>Writes the text to the pane and adds a Task List item for it.</summary>
		public void OutputTaskItemString(string Text, vsTaskPriority Priority, string SubCategory, vsTaskIcon Icon, string FileName, int Line, string Description, bool Force)
		{
			OutputString(Text);
			IdeTaskList taskList = (IdeTaskList) ((IdeWindow) ide.Windows.Item(IdeWindows.TaskListKind)).Object;
			IdeTaskItem item = (IdeTaskItem) taskList.TaskItems.Add(SubCategory, SubCategory, Description, Priority, Icon, false, FileName, Line, true, true);
			item.OpensItsFile = true;
			lock (taskItems) taskItems.Add(item);
		}

		public TextDocument TextDocument
		{
			get { return textDocument ?? (textDocument = new IdeTextDocument(ide, name, () => Text)); }
		}
	}

	public class IdeTaskList : TaskList
	{
		private readonly IdeTaskItems items;

		public IdeTaskList(TextWriter output)
		{
			items = new IdeTaskItems(output);
		}

		public TaskItems TaskItems { get { return items; } }
	}

	public class IdeTaskItems : TaskItems
	{
		private readonly TextWriter output;
		private readonly List<IdeTaskItem> items = new List<IdeTaskItem>();

		public IdeTaskItems(TextWriter output)
		{
			this.output = output;
		}

		public int Count { get { return items.Count; } }
		public IdeTaskItem this[int index] { get { return items[index - 1]; } }

		public IEnumerator GetEnumerator()
		{
			return new List<IdeTaskItem>(items).GetEnumerator();
		}

		/// <summary>
		/// Priority, Icon, Checkable, CanUserDelete and FlushItem are ignored here, unlike Visual
		/// Studio, and each item is also written to the output at once.
		/// </summary>
		public TaskItem Add(string Category, string SubCategory, string Description, vsTaskPriority Priority, object Icon, bool Checkable, string File, int Line, bool CanUserDelete, bool FlushItem)
		{
			IdeTaskItem item = new IdeTaskItem(this, Category, Description, File, Line);
			items.Add(item);
			output.WriteLine("Task List: " + Description + (string.IsNullOrEmpty(File) ? "" : " (" + File + (Line > 0 ? "(" + Line + ")" : "") + ")"));
			return item;
		}

		internal void Remove(IdeTaskItem item)
		{
			items.Remove(item);
		}
	}

	public class IdeTaskItem : TaskItem
	{
		private readonly IdeTaskItems items;

		public IdeTaskItem(IdeTaskItems items, string category, string description, string fileName, int line)
		{
			this.items = items;
			Category = category;
			Description = description;
			FileName = fileName;
			Line = line;
		}

		public string Category { get; private set; }
		public string Description { get; private set; }
		public string FileName { get; private set; }
		public int Line { get; private set; }
		/// <summary>An item of a pane or of the compiler (Visual Studio's Error List): navigating it opens its file at its line, no TaskNavigated.</summary>
		public bool OpensItsFile { get; set; }

		public void Delete()
		{
			items.Remove(this);
		}
	}

	/// <summary>Writes each new status text as "Status: text".</summary>
	public class IdeStatusBar : StatusBar
	{
		private readonly TextWriter output;
		private string text = "";

		public IdeStatusBar(TextWriter output)
		{
			this.output = output;
		}

		public string Text
		{
			get { return text; }
			set
			{
				if (value == text) return;
				text = value ?? "";
				if (text.Length > 0) output.WriteLine("Status: " + text);
			}
		}

		public void Clear()
		{
			text = "";
		}

		/// <summary>
		/// Highlight and Animate do nothing in this stub, unlike Visual Studio's status bar.
		/// </summary>
		public void Highlight(bool Highlight)
		{
		}

		public void Animate(bool On, object AnimationType)
		{
		}

		public void Progress(bool InProgress, string Label = "", int AmountCompleted = 0, int Total = 0)
		{
			if (InProgress) output.WriteLine("Progress: " + Label + " " + AmountCompleted + "/" + Total);
		}
	}
}
