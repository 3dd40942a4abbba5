// Stand-in for .NET Reflector (Reflector.exe): its command bars (the context menus of the browser), which packages add
// separators and buttons to.
using System;
using System.Collections;
using System.Drawing;

namespace Reflector.StandIn
{
	internal class CommandBarManager : ICommandBarManager, ICommandBarCollection
	{
		private readonly Hashtable bars = new Hashtable();

		public ICommandBarCollection CommandBars { get { return this; } }

		public ICommandBar this[string identifier]
		{
			get
			{
				CommandBar bar = (CommandBar) bars[identifier];
				if (bar == null) bars[identifier] = bar = new CommandBar();
				return bar;
			}
		}

		public CommandBar Find(string identifier)
		{
			return (CommandBar) bars[identifier];
		}
	}

	internal class CommandBar : ICommandBar, ICommandBarItemCollection
	{
		private readonly ArrayList items = new ArrayList();

		public ICommandBarItemCollection Items { get { return this; } }
		public ArrayList List { get { return items; } }

		public ICommandBarSeparator AddSeparator()
		{
			Separator separator = new Separator();
			items.Add(separator);
			return separator;
		}

		public ICommandBarButton AddButton(string text, Image image, EventHandler clickHandler)
		{
			Button button = new Button(text, image, clickHandler);
			items.Add(button);
			return button;
		}

		public void Remove(ICommandBarItem item)
		{
			items.Remove(item);
		}
	}

	internal class Separator : ICommandBarSeparator
	{
		public override string ToString()
		{
			return "-";
		}
	}

	internal class Button : ICommandBarButton
	{
		public readonly string Text;
		/// <summary>
		/// The image is kept but never drawn, because this program shows no menus; Reflector shows
		/// it next to the button's text in the context menu.
		/// </summary>
		public readonly Image Image;
		public readonly EventHandler Click;

		public Button(string text, Image image, EventHandler click)
		{
			Text = text;
			Image = image;
			Click = click;
		}

		/// <summary>The text as shown, without the '&amp;' of its access key.</summary>
		public override string ToString()
		{
			return Text.Replace("&", "");
		}
	}
}
