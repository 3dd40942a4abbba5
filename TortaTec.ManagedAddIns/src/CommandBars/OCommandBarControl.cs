/*
 * Wraps a Microsoft.Office.Core CommandBarControl behind ICommandBarControl and also picks the
 * right subclass for it. Wrap tests the control against button, popup and combo box in that order
 * and returns the first matching subclass wrapper, or this base wrapper otherwise. Caption, Tag,
 * BeginGroup and Delete forward to the wrapped control and throw ApplicationException when it is
 * null.
 */
using System;
using Microsoft.Office.Core;

namespace TortaTec.ManagedAddIns.CommandBars
{
	/// <summary>
	/// Summary description for OCommandBarControl.
	/// </summary>
	internal class OCommandBarControl : ICommandBarControl
	{
		private CommandBarControl _ocCommandBarControl;
		/// <summary>
		/// Returns null both for objects that are not a CommandBarControl and for any exception
		/// during wrapping. This lets CommandBarControlFactory try VCommandBarControl next.
		/// </summary>
		internal static ICommandBarControl TryWrap(object control)
		{
			try
			{
				return wrap(control);
			}
			catch
			{
				return null;
			}
		}

		private static ICommandBarControl wrap(object control)
		{
			CommandBarControl ocControl=control as CommandBarControl;
			if(ocControl!=null)
				return OCommandBarControl.Wrap(ocControl);
			else
				return null;
		}

		/// <summary>
		/// Null in gives null out, so a null result from FindControl or an indexer passes through
		/// instead of becoming a wrapper around nothing.
		/// </summary>
		public static ICommandBarControl Wrap(CommandBarControl control)
		{
			if(control==null)
				return null;

			CommandBarButton ocCommandBarButton=control as CommandBarButton;
			if(ocCommandBarButton!=null)
				return new OCommandBarButton(ocCommandBarButton);

			CommandBarPopup ocCommandBarPopup=control  as CommandBarPopup;
			if(ocCommandBarPopup!=null)
				return new OCommandBarPopup(ocCommandBarPopup);
			
			CommandBarComboBox ocCommandBarComboBox=control as CommandBarComboBox;
			if(ocCommandBarComboBox!=null)
				return new OCommandBarComboBox(ocCommandBarComboBox);
			// Any control that is none of the three specific kinds gets this base wrapper, which
			// exposes only the shared members.
			return new OCommandBarControl(control);
		}

		/// <summary>
		/// Protected, so only this class and its subclasses can construct it; outside code obtains
		/// instances through Wrap or TryWrap.
		/// </summary>
		protected OCommandBarControl(CommandBarControl commandBarControl)
		{
			_ocCommandBarControl = commandBarControl;
		}

		public object WrappedObject
		{
			get
			{
				if(_ocCommandBarControl!=null)
					return _ocCommandBarControl;
				throw new System.ApplicationException();
			}
		}

		public string Caption
		{
			get
			{
				if(_ocCommandBarControl!=null)
				{
					return _ocCommandBarControl.Caption;
					}

				throw new System.ApplicationException();

			}
			set
			{
				if(_ocCommandBarControl!=null)
					_ocCommandBarControl.Caption=value;
				else
					throw new System.ApplicationException();
			}
		}
		public string Tag
		{
			get
			{
				if(_ocCommandBarControl!=null)
					return _ocCommandBarControl.Tag;
				throw new System.ApplicationException();
			}
			set
			{
				if(_ocCommandBarControl!=null)
					_ocCommandBarControl.Tag=value;
				else
					throw new System.ApplicationException();
			}
		}

		/// <summary>
		/// Temporary is handed to the Office Delete call unchanged.
		/// </summary>
		public void Delete(object Temporary)
		{
			if(_ocCommandBarControl!=null)
				_ocCommandBarControl.Delete(Temporary);
			else
				throw new System.ApplicationException();			
		}
		public bool BeginGroup
		{
			get
			{
				if(_ocCommandBarControl!=null)
					return _ocCommandBarControl.BeginGroup;
				throw new System.ApplicationException();
			}
			set
			{
				if(_ocCommandBarControl!=null)
					_ocCommandBarControl.BeginGroup=value;
				else
					throw new System.ApplicationException();
			}
		}
	}
}
