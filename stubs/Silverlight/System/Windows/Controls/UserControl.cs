// Stand-in for Silverlight's System.Windows.Controls.UserControl: only the members SilverlightExecute.ProxyApplication's files call.
using System;

namespace System.Windows.Controls
{
	public class UserControl : UIElement
	{
		public event EventHandler Loaded;

		/// <summary>Raised by SilverlightPlugin when the control becomes the plug-in's root visual.</summary>
		internal void OnLoaded()
		{
			if (Loaded != null) Loaded(this, EventArgs.Empty);
		}
	}
}
