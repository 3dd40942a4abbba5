// Stand-in for .NET Reflector's add-in API (namespace Reflector): only the members AlneRio's files call.
using System;
using System.Drawing;

namespace Reflector
{
	public interface ICommandBarManager
	{
		ICommandBarCollection CommandBars { get; }
	}

	public interface ICommandBarCollection
	{
		ICommandBar this[string identifier] { get; }
	}

	public interface ICommandBar
	{
		ICommandBarItemCollection Items { get; }
	}

	public interface ICommandBarItemCollection
	{
		ICommandBarSeparator AddSeparator();
		ICommandBarButton AddButton(string text, Image image, EventHandler clickHandler);
		void Remove(ICommandBarItem item);
	}

	public interface ICommandBarItem
	{
	}

	public interface ICommandBarSeparator : ICommandBarItem
	{
	}

	public interface ICommandBarButton : ICommandBarItem
	{
	}
}
