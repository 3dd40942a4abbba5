/*
 * Writes text to a named pane of the IDE's Output window through the EnvDTE automation model,
 * exposing it both as an OutputWindowPane and as a TextWriter. Setup takes two steps. First,
 * Create, called as a configuration section handler, reads the pane name from the service element.
 * Only after that may the Site setter run: it fetches the DTE from the site and creates the writer
 * and the pane wrapper that captures that name. Text flows from PaneWriter to
 * NamedOutputWindowPane, which raises OutputString and then forwards to the real pane; that pane
 * is looked up lazily, created if missing, and cached.
 */
#region Using Directives

using System;
using System.Xml;
using System.IO;
using System.Text;
using System.Configuration;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Runtime.CompilerServices;
using EnvDTE;
using System.Windows.Forms;

#endregion

namespace TortaTec.ManagedAddIns.Services
{
	public class OutputWindowService : Component, IConfigurationSectionHandler
	{

		private string _paneName;

		private NamedOutputWindowPane _outputWindowPane;
		private EventHandler _outputString;
		private EnvDTE.DTE _dte;
		private PaneWriter _paneWriter;

		/// <summary>
		/// Both accessors are synchronized on the instance, so subscribers can be added and removed
		/// from several threads.
		/// </summary>
		public event EventHandler OutputString
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {_outputString += value;}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {_outputString -= value;}
		}

		public object Create(object parent, object configContext, System.Xml.XmlNode section)
		{
			XmlAttribute paneName = (XmlAttribute)section.SelectSingleNode("outputWindow/pane/@name");

			if (paneName == null)
				throw new ApplicationException("OutputWindowService didn't contain 'outputWindow/pane/@name' attribute");
			
			_paneName = paneName.Value;

			return this;
		}

		/// <summary>
		/// Setting base.Site first is required because GetService resolves through the site just
		/// assigned. A null site, as on removal, leaves the DTE, writer and pane from the previous
		/// site in place.
		/// </summary>
		public override ISite Site
		{
			get 
			{
				return base.Site;
			}
			set
			{
				base.Site = value;
				
				if (value != null)
				{                     
					_dte = (DTE)this.GetService(typeof(DTE));

					if (_dte == null)
						throw new ApplicationException("Couldn't resolve DTE service");

					_paneWriter = new PaneWriter(this);
					_outputWindowPane = new NamedOutputWindowPane(this,_paneName);
				}
			}
		}

		/// <summary>
		/// Raised with empty arguments before each string or task item is written, so handlers
		/// learn that output is happening but not what the text is.
		/// </summary>
		protected virtual void OnOutputString(EventArgs e)
		{
			if (_outputString != null)
				_outputString(this,e);
		}

		/// <summary>
		/// Goes straight to the pane's private write path, so unlike OutputString it raises no
		/// OutputString event.
		/// </summary>
		public void OutputNewLine()
		{
			_outputWindowPane.OutputNewLine();
		}

		public TextWriter TextWriter
		{
			get { return _paneWriter; }
		}

		public OutputWindowPane OutputWindowPane
		{
			get { return _outputWindowPane; }
		}                           

		/// <summary>
		/// Does nothing when the Output window auto-hides. Otherwise it remembers the window active
		/// at the start, shows the Output window, and then sets the remembered window visible
		/// again.
		/// </summary>
		public void BringOutputWindowToFront()
		{
			if (!Window.AutoHides)
			{
				EnvDTE.Window activeWindow = this._dte.ActiveWindow;
				Window.Visible = true;
				activeWindow.Visible = true;
			}
		}

		/// <summary>
		/// An auto-hiding Output window is set visible even when Visible already reports true.
		/// </summary>
		public void ShowIfHidden()
		{
			Window window = Window;
			if (!window.Visible || window.AutoHides)
			{
				window.Visible = true;
			}
		}
	
		/// <summary>
		/// Looked up through the DTE on every access rather than stored.
		/// </summary>
		private EnvDTE.Window Window
		{
			get {return this._dte.Windows.Item(Constants.vsWindowKindOutput); }
		}

		/// <summary>
		/// Implements the automation pane interface by delegating each member to the real pane.
		/// Every call first tries the cached pane; an InvalidCastException causes a second attempt
		/// with a freshly looked-up pane, which also replaces the cache.
		/// </summary>
		private class NamedOutputWindowPane : OutputWindowPane	
		{
			private string name;
			private OutputWindowService outputWindowService;
			private OutputWindowPane outputWindowPane;

			public NamedOutputWindowPane( OutputWindowService outputWindowService
										, string name)
			{
				this.outputWindowService = outputWindowService;
				this.name = name;
			}

			public void Activate()
			{

				try
				{ GetPane(true).Activate(); }

				catch (InvalidCastException)
				{ GetPane(false).Activate(); }
			}

			public void Clear()
			{
				try
				{ GetPane(true).Clear(); }

				catch (InvalidCastException)
				{ GetPane(false).Clear(); }
			}

			public OutputWindowPanes Collection
			{
				get
				{ 
					try
					{ return GetPane(true).Collection; }

					catch (InvalidCastException)
					{ return GetPane(false).Collection; }
				}
			}

			public DTE DTE
			{
				get
				{ 
					try
					{ return GetPane(true).DTE; }

					catch (InvalidCastException)
					{ return GetPane(false).DTE; }
				}
			}

			public void ForceItemsToTaskList()
			{
				try
				{ GetPane(true).ForceItemsToTaskList(); }

				catch (InvalidCastException)
				{ GetPane(false).ForceItemsToTaskList(); }
			}

			public string Guid
			{				
				get
				{ 
					try
					{ return GetPane(true).Guid; }

					catch (InvalidCastException)
					{ return GetPane(false).Guid; }
				}
			}

			public string Name
			{				
				get
				{ 
					try
					{ return GetPane(true).Name; }

					catch (InvalidCastException)
					{ return GetPane(false).Name; }
				}
			}

			/// <summary>
			/// The event goes out before the text is written, so handlers run even if the write
			/// then fails.
			/// </summary>
			public void OutputString(string Text)
			{
				this.outputWindowService.OnOutputString(EventArgs.Empty);
				outputString(Text);
			}

			public void OutputTaskItemString(string Text, vsTaskPriority Priority, string SubCategory, vsTaskIcon Icon, string FileName, int Line, string Description, bool Force)
			{
				this.outputWindowService.OnOutputString(EventArgs.Empty);
				outputTaskItemString(Text, Priority, SubCategory, Icon, FileName, Line, Description, Force);
			}

			public void OutputNewLine()
			{
				this.outputString(Environment.NewLine);
			}
			private void outputString(string Text)
			{
				try
				{ GetPane(true).OutputString(Text); }

				catch (InvalidCastException)
				{ GetPane(false).OutputString(Text); }
			}      

			private void outputTaskItemString(string Text, vsTaskPriority Priority, string SubCategory, vsTaskIcon Icon, string FileName, int Line, string Description, bool Force)
			{
				try
				{ GetPane(true).OutputTaskItemString(Text, Priority, SubCategory, Icon, FileName, Line, Description, Force); }

				catch (InvalidCastException)
				{ GetPane(false).OutputTaskItemString(Text, Priority, SubCategory, Icon, FileName, Line, Description, Force); }
			}

			public TextDocument TextDocument
			{				
				get
				{ 
					try
					{ return GetPane(true).TextDocument; }

					catch (InvalidCastException)
					{ return GetPane(false).TextDocument; }
				}
			}

			/// <summary>
			/// With useCache false, or on first use, the pane is fetched from the Output window by
			/// name. Item throws ArgumentException when no pane has that name, and the pane is then
			/// added, so a missing pane is created on first use.
			/// </summary>
			private OutputWindowPane GetPane(bool useCache)
			{     
				if (useCache && this.outputWindowPane != null) return this.outputWindowPane;

				OutputWindow window = (OutputWindow) outputWindowService.Window.Object;

				try
				{
					outputWindowPane = window.OutputWindowPanes.Item(this.name);
				}
				catch (ArgumentException)
				{
					outputWindowPane = window.OutputWindowPanes.Add(this.name);
				}
				return outputWindowPane;

			}
		} 


		/// <summary>
		/// Adapts TextWriter to the pane: TextWriter's other Write overloads end in these methods,
		/// and every write goes through the named pane wrapper and so raises OutputString.
		/// </summary>
		public class PaneWriter : TextWriter
		{
			private OutputWindowService _service;

			internal PaneWriter(OutputWindowService service)
			{
				_service = service;
			}
			/// <summary>
			/// Each character is sent as its own pane call, so character-level writes raise one
			/// OutputString event per character.
			/// </summary>
			public override void Write(char c)
			{
				_service.OutputWindowPane.OutputString(c.ToString());
			}
			public override void Write(string s)
			{
				_service.OutputWindowPane.OutputString(s);
			}

			public override void WriteLine()
			{
				Write(NewLine);
			}
			
			/// <summary>
			/// The line ending is appended before writing, so the text and newline arrive in a
			/// single pane call and a single event.
			/// </summary>
			public override void WriteLine(string s)
			{
				Write(s + NewLine);
			}

			/// <summary>
			/// Reported only to satisfy TextWriter; the pane receives strings, not encoded bytes.
			/// </summary>
			public override Encoding Encoding
			{
				get {return System.Text.Encoding.Default; }
			}
		}
	}
}
