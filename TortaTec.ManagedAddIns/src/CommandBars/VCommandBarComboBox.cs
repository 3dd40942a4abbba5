/*
 * Adds a Width property to the Visual Studio control wrapper. The combo box is held in its own
 * typed field next to the base class's reference to the same object.
 */
using System;
using Microsoft.VisualStudio.CommandBars;

namespace TortaTec.ManagedAddIns.CommandBars
{
	/// <summary>
	/// Summary description for VCommandBarComboBox.
	/// </summary>
	internal class VCommandBarComboBox :VCommandBarControl, ICommandBarComboBox
	{
		private CommandBarComboBox _vcCommandBarComboBox;
		public VCommandBarComboBox(CommandBarComboBox commandBarComboBox) : base (commandBarComboBox)
		{
			_vcCommandBarComboBox = commandBarComboBox;
		}
		/// <summary>
		/// Getting or setting Width throws ApplicationException when no combo box is wrapped.
		/// </summary>
		public int Width
		{
			get
			{
				if(_vcCommandBarComboBox!=null)
					return _vcCommandBarComboBox.Width;
				throw new System.ApplicationException();
			}
			set
			{
				if(_vcCommandBarComboBox!=null)
					_vcCommandBarComboBox.Width=value;
				else
					throw new System.ApplicationException();
			}
		}

	}
}
