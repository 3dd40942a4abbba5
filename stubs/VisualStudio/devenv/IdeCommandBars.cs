// Stand-in for Visual Studio's IDE (devenv.exe): its command bars (menus, context menus) in memory, through the
// Microsoft.VisualStudio.CommandBars interfaces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.VisualStudio.CommandBars;

namespace DevEnv
{
	public class IdeCommandBars : CommandBars
	{
		private readonly List<IdeCommandBar> bars = new List<IdeCommandBar>();

		/// <summary>The menu bar, its menus, and the context menus add-ins put commands on.</summary>
		public IdeCommandBars()
		{
			IdeCommandBar menuBar = AddBar("MenuBar");
			foreach (string menu in new string[] { "File", "Edit", "View", "Project", "Build", "Debug", "Tools", "Test", "Window", "Help" })
				bars.Add(menuBar.AddPopup(menu).IdeCommandBar);
			AddBar("Standard");
			AddBar("Code Window");
			IdeCommandBar contextMenus = AddBar("Project and Solution Context Menus");
			foreach (string menu in new string[] { "Solution", "Project", "Item", "Folder", "Reference Root", "Reference", "Web Item", "Web Folder", "Solution Folder", "Cross Project Multi Project", "Cross Project Multi Item", "Cross Project Multi Solution Folder", "Cross Project Multi Project/Folder" })
				bars.Add(contextMenus.AddPopup(menu).IdeCommandBar);
		}

		private IdeCommandBar AddBar(string name)
		{
			IdeCommandBar bar = new IdeCommandBar(this, name, null);
			bars.Add(bar);
			return bar;
		}

		internal int IndexOf(IdeCommandBar bar)
		{
			return bars.IndexOf(bar) + 1;
		}

		/// <summary>The bars that are not a menu of another bar, in order.</summary>
		public IEnumerable<IdeCommandBar> TopLevel
		{
			get { foreach (IdeCommandBar bar in bars) if (bar.Parent is IdeCommandBars) yield return bar; }
		}

		public CommandBar this[object Index]
		{
			get
			{
				if (Index is int)
				{
					int i = (int) Index;
					if (i < 1 || i > bars.Count) throw new ArgumentException("No command bar " + i);
					return bars[i - 1];
				}
				foreach (IdeCommandBar bar in bars)
					if (bar.Name == Index as string) return bar;
				throw new ArgumentException("No command bar '" + Index + "'");
			}
		}

		public CommandBarControl FindControl(object Type, object Id, object Tag, object Visible)
		{
			foreach (IdeCommandBar bar in TopLevel)
			{
				// The Visible argument is ignored here, so hidden controls are found too, while
				// Office limits the search to visible controls when it is true.
				CommandBarControl control = bar.FindControl(Type, Id, Tag, Visible, true);
				if (control != null) return control;
			}
			return null;
		}

		public CommandBarControls FindControls(object Type, object Id, object Tag, object Visible)
		{
			IdeCommandBarControls found = new IdeCommandBarControls(null);
			foreach (IdeCommandBar bar in bars)
				foreach (IdeCommandBarControl control in bar.IdeControls.List)
					if (control.Matches(Type, Id, Tag)) found.List.Add(control);
			return found.List.Count == 0 ? null : found;
		}
	}

	public class IdeCommandBar : CommandBar
	{
		private readonly IdeCommandBars commandBars;
		private readonly string name;
		private readonly IdeCommandBarPopup popup;
		private readonly IdeCommandBarControls controls;

		public IdeCommandBar(IdeCommandBars commandBars, string name, IdeCommandBarPopup popup)
		{
			this.commandBars = commandBars;
			this.name = name;
			this.popup = popup;
			controls = new IdeCommandBarControls(this);
			Visible = true;
		}

		internal IdeCommandBars CommandBars { get { return commandBars; } }
		/// <summary>A menu made by an add-in is named by its caption.</summary>
		public string Name { get { return name ?? popup.Caption; } }
		public CommandBarControls Controls { get { return controls; } }
		public IdeCommandBarControls IdeControls { get { return controls; } }
		public object Parent { get { return popup == null ? (object) commandBars : popup; } }
		public int Index { get { return commandBars.IndexOf(this); } }
		public bool Visible { get; set; }

		internal IdeCommandBarPopup AddPopup(string caption)
		{
			IdeCommandBarPopup menu = new IdeCommandBarPopup(this, caption);
			controls.List.Add(menu);
			return menu;
		}

		public CommandBarControl FindControl(object Type, object Id, object Tag, object Visible, object Recursive)
		{
			foreach (IdeCommandBarControl control in controls.List)
			{
				if (control.Matches(Type, Id, Tag)) return control;
				IdeCommandBarPopup menu = control as IdeCommandBarPopup;
				if (menu != null && Recursive is bool && (bool) Recursive)
				{
					CommandBarControl found = menu.IdeCommandBar.FindControl(Type, Id, Tag, Visible, Recursive);
					if (found != null) return found;
				}
			}
			return null;
		}
	}

	public class IdeCommandBarControls : CommandBarControls
	{
		private readonly IdeCommandBar bar;
		internal readonly List<IdeCommandBarControl> List = new List<IdeCommandBarControl>();

		public IdeCommandBarControls(IdeCommandBar bar)
		{
			this.bar = bar;
		}

		public int Count { get { return List.Count; } }

		public CommandBarControl this[object Index]
		{
			get
			{
				if (Index is int)
				{
					int i = (int) Index;
					if (i < 1 || i > List.Count) throw new ArgumentException("No control " + i);
					return List[i - 1];
				}
				foreach (IdeCommandBarControl control in List)
					if (control.Caption == Index as string) return control;
				throw new ArgumentException("No control '" + Index + "'");
			}
		}

		public IEnumerator GetEnumerator()
		{
			return new List<IdeCommandBarControl>(List).GetEnumerator();
		}

		/// <summary>Adds a button, combo box or popup before the 1-based position Before (at the end when missing).</summary>
		public CommandBarControl Add(object Type, object Id, object Parameter, object Before, object Temporary)
		{
			MsoControlType type = Type is MsoControlType ? (MsoControlType) Type : MsoControlType.msoControlButton;
			IdeCommandBarControl control;
			if (type == MsoControlType.msoControlPopup) control = new IdeCommandBarPopup(bar, null);
			else if (type == MsoControlType.msoControlComboBox) control = new IdeCommandBarComboBox(bar);
			else control = new IdeCommandBarButton(bar);
			if (Id is int) control.Id = (int) Id;
			Insert(control, Before);
			return control;
		}

		internal void Insert(IdeCommandBarControl control, object before)
		{
			int position = before is int ? (int) before : List.Count + 1;
			if (position < 1 || position > List.Count + 1) position = List.Count + 1;
			List.Insert(position - 1, control);
		}
	}

	public class IdeCommandBarControl : CommandBarControl
	{
		private IdeCommandBar bar;

		public IdeCommandBarControl(IdeCommandBar bar)
		{
			this.bar = bar;
		}

		public IdeCommandBar Bar { get { return bar; } }
		public virtual string Caption { get; set; }
		public string Tag { get; set; }
		public bool BeginGroup { get; set; }
		public int Id { get; set; }
		public int Index { get { return bar.IdeControls.List.IndexOf(this) + 1; } }

		public void Delete(object Temporary)
		{
			bar.IdeControls.List.Remove(this);
		}

		public CommandBarControl Move(object Bar, object Before)
		{
			Delete(false);
			bar = Bar == null || Bar == Missing.Value ? bar : (IdeCommandBar) Bar;
			bar.IdeControls.Insert(this, Before);
			return this;
		}

		internal bool Matches(object type, object id, object tag)
		{
			if (id is int && (int) id != Id) return false;
			if (tag is string && (string) tag != Tag) return false;
			if (type is MsoControlType && !MatchesType((MsoControlType) type)) return false;
			// A search that gives only a type matches nothing here, since an Id or a Tag is
			// required, while Office returns the first control of that type.
			return id is int || tag is string;
		}

		protected virtual bool MatchesType(MsoControlType type)
		{
			return false;
		}
	}

	public class IdeCommandBarButton : IdeCommandBarControl, CommandBarButton
	{
		public IdeCommandBarButton(IdeCommandBar bar) : base(bar)
		{
		}

		/// <summary>The command the button runs, when a command made it.</summary>
		public IdeCommand Command { get; set; }
		/// <summary>
		/// The picture and the mask are dropped here, while Visual Studio shows them on the button.
		/// </summary>
		public stdole.StdPicture Picture { set { } }
		public stdole.StdPicture Mask { set { } }
		public event _CommandBarButtonEvents_ClickEventHandler Click;

		protected override bool MatchesType(MsoControlType type)
		{
			return type == MsoControlType.msoControlButton;
		}

		/// <summary>A click: its handlers, then its command unless a handler cancels.</summary>
		public void DoClick()
		{
			sbyte cancel = 0;
			if (Click != null) Click(this, ref cancel);
			if (cancel == 0 && Command != null) ((IdeCommands) Command.Collection).Run(Command, null);
		}
	}

	public class IdeCommandBarComboBox : IdeCommandBarControl, CommandBarComboBox
	{
		public IdeCommandBarComboBox(IdeCommandBar bar) : base(bar)
		{
		}

		public int Width { get; set; }

		protected override bool MatchesType(MsoControlType type)
		{
			return type == MsoControlType.msoControlComboBox;
		}
	}

	public class IdeCommandBarPopup : IdeCommandBarControl, CommandBarPopup
	{
		private readonly IdeCommandBar commandBar;

		/// <summary>A menu; its command bar is named by name, or by the caption when name is null.</summary>
		public IdeCommandBarPopup(IdeCommandBar parent, string name) : base(parent)
		{
			Caption = name;
			commandBar = new IdeCommandBar(parent == null ? null : parent.CommandBars, name, this);
		}

		public CommandBar CommandBar { get { return commandBar; } }
		public IdeCommandBar IdeCommandBar { get { return commandBar; } }

		protected override bool MatchesType(MsoControlType type)
		{
			return type == MsoControlType.msoControlPopup;
		}
	}
}
