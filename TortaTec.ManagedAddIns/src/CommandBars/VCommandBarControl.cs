/*
 * Wraps a Microsoft.VisualStudio.CommandBars CommandBarControl behind ICommandBarControl and picks
 * the subclass for it. Wrap tests button, popup and combo box in that order and falls back to this
 * base wrapper. Members forward to the wrapped control and throw ApplicationException when it is
 * null. The Caption and BeginGroup getters also trace a COMException and then throw
 * ApplicationException instead.
 */
using System;
using Microsoft.VisualStudio.CommandBars;

namespace TortaTec.ManagedAddIns.CommandBars
{
	/// <summary>
	/// Summary description for VCommandBarControl.
	/// </summary>
	internal class VCommandBarControl : ICommandBarControl
	{
		private CommandBarControl _vcCommandBarControl;
        /// <summary>
        /// Returns null for a non-matching object or any exception, so CommandBarControlFactory can
        /// fail with its own exception after both wrappers decline.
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
            CommandBarControl vcControl = control as CommandBarControl;
            if (vcControl != null)
                return VCommandBarControl.Wrap(vcControl);
            else
                return null;
        }
		/// <summary>
		/// Null maps to null, so empty FindControl results pass through. Any control other than the
		/// three specific kinds gets the base wrapper.
		/// </summary>
		public static ICommandBarControl Wrap(CommandBarControl control)
		{
			if(control==null)
				return null;

			CommandBarButton vcCommandBarButton=control as CommandBarButton;
			if(vcCommandBarButton!=null)
				return new VCommandBarButton(vcCommandBarButton);


			CommandBarPopup vcCommandBarPopup=control  as CommandBarPopup;
			if(vcCommandBarPopup!=null)
				return new VCommandBarPopup(vcCommandBarPopup);

			CommandBarComboBox vcCommandBarComboBox=control as CommandBarComboBox;
			if(vcCommandBarComboBox!=null)
				return new VCommandBarComboBox(vcCommandBarComboBox);

			return new VCommandBarControl(control);
		}

		/// <summary>
		/// Protected, so outside code gets instances only through Wrap or TryWrap.
		/// </summary>
		protected VCommandBarControl(CommandBarControl commandBarControl)
		{
			_vcCommandBarControl = commandBarControl;
		}
		

		public object WrappedObject
		{
			get
			{
				if(_vcCommandBarControl!=null)
					return _vcCommandBarControl;
				throw new System.ApplicationException();

			}
		}

		/// <summary>
		/// A COMException from reading Caption is written to Trace, after which control falls to
		/// the ApplicationException below. The caller thus sees ApplicationException, while other
		/// exception types pass through unchanged.
		/// </summary>
		public string Caption
		{
			get
			{
				if(_vcCommandBarControl!=null)
				{
					try
					{
						return _vcCommandBarControl.Caption;
					}
						catch(System.Runtime.InteropServices.COMException ex)
					{
						System.Diagnostics.Trace.WriteLine(ex);
					}
				}

				throw new System.ApplicationException();

			}
			set
			{
				if(_vcCommandBarControl!=null)
					_vcCommandBarControl.Caption=value;
				else
					throw new System.ApplicationException();
			}
		}
		
		/// <summary>
		/// The Tag getter has no COMException catch, so COM errors reach the caller as they are.
		/// </summary>
		public string Tag
		{
			get
			{
				if(_vcCommandBarControl!=null)
					return _vcCommandBarControl.Tag;
				throw new System.ApplicationException();

			}
			set
			{
				if(_vcCommandBarControl!=null)
					_vcCommandBarControl.Tag=value;
				else
					throw new System.ApplicationException();
			}
		}

		public void Delete(object Temporary)
		{
			if(_vcCommandBarControl!=null)
				_vcCommandBarControl.Delete(Temporary);
			else
				throw new System.ApplicationException();			
		}
		
		/// <summary>
		/// Only the getter converts a COMException into a traced ApplicationException; the setter
		/// lets COM errors through unchanged.
		/// </summary>
		public bool BeginGroup
		{
			get
			{
				if(_vcCommandBarControl!=null)
				{
					try
					{
						return _vcCommandBarControl.BeginGroup;
					}
						catch(System.Runtime.InteropServices.COMException ex)
					{
						System.Diagnostics.Trace.WriteLine(ex);
					}
				}

				throw new System.ApplicationException();

			}
			set
			{
				if(_vcCommandBarControl!=null)
					_vcCommandBarControl.BeginGroup=value;
				else
					throw new System.ApplicationException();
			}
		}
	}
}
