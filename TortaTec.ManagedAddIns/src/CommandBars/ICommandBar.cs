/*
 * Declares managed interfaces for command bars, their control collections and single controls,
 * plus a local copy of the control-type enumeration. A command bar gives access to its controls
 * collection and its parent control. Controls are added through that collection with a type, id,
 * parameter, insertion point and temporary flag. FindControl searches the bar using loosely typed
 * criteria.
 */
using System;
using Microsoft.VisualStudio.CommandBars;

namespace TortaTec.ManagedAddIns.CommandBars
{
	public interface ICommandBar
	{
		object WrappedObject { get; }
		ICommandBarControls Controls{ get; }
		ICommandBarControl Parent{ get; }
		int Index { get; }
		string Name{ get; }
		bool Visible {get; set;}
		ICommandBarControl FindControl(object Type, object Id, object Tag, object Visible, object Recursive);
	}

	public interface ICommandBarControls
	{
		ICommandBarControl Add(MsoControlType Type, object Id, object Parameter, object Before, object Temporary);
		ICommandBarControl this[object index]{ get; }
		int Count{ get; }
	}

	/// <summary>
	/// This is analogous to System.Windows.Forms.Control, and is the base for MenuItems, Buttons, Labels, etc.
	/// </summary>
	public interface ICommandBarControl
	{
		object WrappedObject { get; }
		string Caption{ get; set; }
		string Tag{ get; set; }
		void Delete(object Temporary);
		bool BeginGroup { get; set; }
	}

	// this is defined in a COM library, so I defined my own enum here to copy it
	public enum MsoControlType
	{
		/// <summary>
		/// Values run consecutively from 0 to 26. Inside this namespace, MsoControlType refers to
		/// this enum rather than the imported one, because types in the enclosing namespace take
		/// precedence over using directives.
		/// </summary>
		msoControlCustom = 0,
		msoControlButton = 1,
		msoControlEdit = 2,
		msoControlDropdown = 3,
		msoControlComboBox = 4,
		msoControlButtonDropdown = 5,
		msoControlSplitDropdown = 6,
		msoControlOCXDropdown = 7,
		msoControlGenericDropdown = 8,
		msoControlGraphicDropdown = 9,
		msoControlPopup = 10,
		msoControlGraphicPopup = 11,
		msoControlButtonPopup = 12,
		msoControlSplitButtonPopup = 13,
		msoControlSplitButtonMRUPopup = 14,
		msoControlLabel = 15,
		msoControlExpandingGrid = 16,
		msoControlSplitExpandingGrid = 17,
		msoControlGrid = 18,
		msoControlGauge = 19,
		msoControlGraphicCombo = 20,
		msoControlPane = 21,
		msoControlActiveX = 22,
		msoControlSpinner = 23,
		msoControlLabelEx = 24,
		msoControlWorkPane = 25,
		msoControlAutoCompleteCombo = 26,
	}
}
