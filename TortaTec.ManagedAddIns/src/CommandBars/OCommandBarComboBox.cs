/*
 * Adds a Width property to the Office control wrapper. The combo box is kept in its own typed
 * field alongside the base class's reference to the same object.
 */
using System;
using Microsoft.Office.Core;

namespace TortaTec.ManagedAddIns.CommandBars
{
	/// <summary>
	/// Summary description for OCommandBarComboBox.
	/// </summary>
	internal class OCommandBarComboBox :OCommandBarControl,ICommandBarComboBox
	{
		private CommandBarComboBox _ocCommandBarComboBox;
		public OCommandBarComboBox(CommandBarComboBox commandBarComboBox) : base (commandBarComboBox)
		{
			_ocCommandBarComboBox = commandBarComboBox;
		}
		/// <summary>
		/// Both the getter and the setter throw ApplicationException when no combo box is wrapped.
		/// </summary>
		public int Width
		{
			get
			{
				if(_ocCommandBarComboBox!=null)
					return _ocCommandBarComboBox.Width;
				throw new System.ApplicationException();
			}
			set
			{
				if(_ocCommandBarComboBox!=null)
					_ocCommandBarComboBox.Width=value;
				else
					throw new System.ApplicationException();
			}
		}

	}
}
