// Stand-in for Visual Studio's IDE (devenv.exe): open documents and their text (TextDocument, TextSelection,
// TextPoint/EditPoint over a text buffer). Files are opened read-only; the document made active is written as
// "Document: file" and the caret moves as "Editor: file(line,column)".
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using EnvDTE;

namespace DevEnv
{
	public class IdeDocuments : Documents
	{
		private readonly Ide ide;
		private readonly List<IdeDocument> documents = new List<IdeDocument>();
		private readonly Dictionary<string, IdeTextDocument> buffers = new Dictionary<string, IdeTextDocument>();
		private IdeDocument active;

		public IdeDocuments(Ide ide)
		{
			this.ide = ide;
		}

		public IdeDocument Active { get { return active; } }
		public int Count { get { return documents.Count; } }

		/// <summary>The text of a file, shared by its document and its code model.</summary>
		public IdeTextDocument Buffer(string path)
		{
			IdeTextDocument buffer;
			if (!buffers.TryGetValue(path, out buffer))
				buffers[path] = buffer = new IdeTextDocument(ide, path, File.ReadAllText(path));
			return buffer;
		}

		public IdeDocument Find(string path)
		{
			return documents.Find(delegate(IdeDocument document) { return document.FullName == path; });
		}

		/// <summary>Opens the file (once) without showing it, as ProjectItem.Open does: Activate (or TryToShow) shows it.</summary>
		public IdeDocument Open(string path, ProjectItem projectItem)
		{
			path = Path.GetFullPath(path);
			IdeDocument document = Find(path);
			if (document == null)
			{
				document = new IdeDocument(ide, Buffer(path), projectItem ?? ide.FindProjectItem(path));
				documents.Add(document);
			}
			return document;
		}

		internal void SetActive(IdeDocument document)
		{
			active = document;
		}

		public Document Item(object index)
		{
			if (index is int && (int) index >= 1 && (int) index <= documents.Count) return documents[(int) index - 1];
			foreach (IdeDocument document in documents)
				if (document.FullName == index as string || Path.GetFileName(document.FullName) == index as string) return document;
			throw new ArgumentException("No document " + index);
		}

		public IEnumerator GetEnumerator()
		{
			return new List<IdeDocument>(documents).GetEnumerator();
		}
	}

	public class IdeDocument : Document
	{
		private readonly Ide ide;
		private readonly IdeTextDocument text;
		private readonly ProjectItem projectItem;
		private readonly IdeWindow window;

		public IdeDocument(Ide ide, IdeTextDocument text, ProjectItem projectItem)
		{
			this.ide = ide;
			this.text = text;
			this.projectItem = projectItem;
			window = new IdeWindow(ide.IdeWindows, Constants.vsViewKindTextView, Path.GetFileName(text.FullName), vsWindowType.vsWindowTypeDocument, text);
			window.Activated += delegate
			{
				if (ide.IdeDocuments.Active != this) ide.Output.WriteLine("Document: " + FullName);
				ide.IdeDocuments.SetActive(this);
			};
		}

		public IdeWindow Window { get { return window; } }
		public string FullName { get { return text.FullName; } }
		public ProjectItem ProjectItem { get { return projectItem; } }
		public bool Saved { get { return true; } }

		/// <summary>Makes it the active document and window (written as "Document: file" when it changes).</summary>
		public void Activate()
		{
			window.Activate();
		}

		public object Object(string ModelKind = "")
		{
			return text;
		}

		public void Save(string FileName = "")
		{
		}
	}

	/// <summary>A file's text, with the editor's selection (the caret) in it.</summary>
	public class IdeTextDocument : TextDocument, TextSelection
	{
		private readonly Ide ide;
		private readonly string fullName;
		private readonly Func<string> text;
		private IdeTextPoint caret;

		/// <summary>A file's text, the caret at its start.</summary>
		public IdeTextDocument(Ide ide, string fullName, string text) : this(ide, fullName, () => text)
		{
			caret = new IdeTextPoint(this, 0);
		}

		/// <summary>A text that grows (an output pane's), the caret following its end until moved.</summary>
		public IdeTextDocument(Ide ide, string fullName, Func<string> text)
		{
			this.ide = ide;
			this.fullName = fullName;
			this.text = text;
		}

		public Ide Ide { get { return ide; } }
		public string FullName { get { return fullName; } }
		public string Text { get { return text(); } }
		public TextSelection Selection { get { return this; } }
		public TextPoint StartPoint { get { return new IdeTextPoint(this, 0); } }
		public TextPoint EndPoint { get { return new IdeTextPoint(this, Text.Length); } }
		public TextPoint TopPoint { get { return caret ?? EndPoint; } }
		public VirtualPoint ActivePoint { get { return (VirtualPoint) (caret ?? EndPoint); } }

		/// <summary>The point at a 1-based line and column (clamped to the text).</summary>
		public IdeTextPoint PointAt(int line, int column)
		{
			string text = Text;
			int offset = 0;
			for (int i = 1; i < line && offset < text.Length; i++)
			{
				int next = text.IndexOf('\n', offset);
				offset = next < 0 ? text.Length : next + 1;
			}
			int end = text.IndexOf('\n', offset);
			if (end < 0) end = text.Length;
			return new IdeTextPoint(this, Math.Min(offset + Math.Max(column, 1) - 1, end));
		}

		public void MoveToPoint(TextPoint Point, bool Extend = false)
		{
			caret = new IdeTextPoint(this, ((IdeTextPoint) Point).AbsoluteCharOffset);
			ide.Output.WriteLine("Editor: " + fullName + "(" + caret.Line + "," + caret.LineCharOffset + ")");
		}

		public void MoveToLineAndOffset(int Line, int Offset, bool Extend = false)
		{
			MoveToPoint(PointAt(Line, Offset), Extend);
		}
	}

	/// <summary>A position in a text (0-based offset; Line and LineCharOffset are 1-based).</summary>
	public class IdeTextPoint : EditPoint, VirtualPoint
	{
		private readonly IdeTextDocument parent;
		private int offset;

		public IdeTextPoint(IdeTextDocument parent, int offset)
		{
			this.parent = parent;
			this.offset = Math.Max(0, Math.Min(offset, parent.Text.Length));
		}

		public int AbsoluteCharOffset { get { return offset; } }
		public int Line { get { return countLines(offset); } }
		public int LineCharOffset { get { return offset - lineStart() + 1; } }
		public bool AtEndOfDocument { get { return offset == parent.Text.Length; } }
		public TextDocument Parent { get { return parent; } }

		private int countLines(int end)
		{
			int line = 1;
			for (int i = 0; i < end; i++)
				if (parent.Text[i] == '\n') line++;
			return line;
		}

		private int lineStart()
		{
			return offset == 0 ? 0 : parent.Text.LastIndexOf('\n', offset - 1) + 1;
		}

		public EditPoint CreateEditPoint()
		{
			return new IdeTextPoint(parent, offset);
		}

		/// <summary>Shows the point: activates its open document.</summary>
		public bool TryToShow(vsPaneShowHow How = vsPaneShowHow.vsPaneShowCentered, object PointOrCount = null)
		{
			IdeDocument document = parent.Ide.IdeDocuments.Find(parent.FullName);
			if (document != null && document.Window.Type == vsWindowType.vsWindowTypeDocument) document.Activate();
			return true;
		}

		public void StartOfLine()
		{
			offset = lineStart();
		}

		public void EndOfLine()
		{
			int end = parent.Text.IndexOf('\n', offset);
			offset = end < 0 ? parent.Text.Length : (end > 0 && parent.Text[end - 1] == '\r' ? end - 1 : end);
		}

		public void EndOfDocument()
		{
			offset = parent.Text.Length;
		}

		/// <summary>Finds a .NET regular expression (or plain text) forward or backward; moves here to the match's start and EndPoint to its end.</summary>
		public bool FindPattern(string Pattern, int vsFindOptionsValue, ref EditPoint EndPoint, ref TextRanges Tags)
		{
			bool backwards = (vsFindOptionsValue & (int) vsFindOptions.vsFindOptionsBackwards) != 0;
			Regex regex = new Regex((vsFindOptionsValue & (int) vsFindOptions.vsFindOptionsRegularExpression) != 0 ? Pattern : Regex.Escape(Pattern), RegexOptions.Multiline | (backwards ? RegexOptions.RightToLeft : RegexOptions.None));
			Match match = backwards ? regex.Match(parent.Text, 0, offset) : regex.Match(parent.Text, offset);
			if (!match.Success) return false;
			offset = match.Index;
			EndPoint = new IdeTextPoint(parent, match.Index + match.Length);
			return true;
		}

		/// <summary>The text from here to another point, or the given number of characters.</summary>
		public string GetText(object PointOrCount)
		{
			int other = PointOrCount is IdeTextPoint ? ((IdeTextPoint) PointOrCount).offset : Math.Min(parent.Text.Length, offset + Convert.ToInt32(PointOrCount));
			return parent.Text.Substring(Math.Min(offset, other), Math.Abs(other - offset));
		}
	}
}
