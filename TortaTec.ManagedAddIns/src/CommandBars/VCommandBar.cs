/*
 * Mirrors OCommandBar for Microsoft.VisualStudio.CommandBars. Each member forwards to the wrapped
 * CommandBar and throws ApplicationException when the field is null, with controls wrapped as
 * VCommandBarControls and VCommandBarControl. There are two static entry points: Wrap throws for
 * an object of another type, while TryWrap returns null. CommandBarFactory relies on that null to
 * end its fallback chain with its own exception.
 */
using System;
using Microsoft.VisualStudio.CommandBars;

namespace TortaTec.ManagedAddIns.CommandBars
{
	/// <summary>
	/// Summary description for VCommandBar.
	/// </summary>
	internal class VCommandBar :ICommandBar
	{
		private CommandBar _vcCommandBar;

		/// <summary>
		/// Unlike TryWrap, this reports a type mismatch by throwing ApplicationException, so it
		/// suits callers that require a Visual Studio command bar.
		/// </summary>
		public static ICommandBar Wrap(object commandBar)
		{
			CommandBar cb=commandBar as CommandBar;
			if(cb!=null)
                return new VCommandBar(cb);

			throw new System.ApplicationException("Not of supported CommandBar type");
		}


		/// <summary>
		/// A null argument is stored as is; every member then throws ApplicationException.
		/// </summary>
		public VCommandBar(CommandBar commandBar)
		{
			_vcCommandBar = commandBar;
		}

		public object WrappedObject
		{
			get
			{
				if(_vcCommandBar!=null)
					return _vcCommandBar;
				throw new System.ApplicationException();
			}

		}
		
		public ICommandBarControls Controls
		{
			get
			{
				if(_vcCommandBar!=null)
					return new VCommandBarControls(_vcCommandBar.Controls);
				throw new System.ApplicationException();
			}
		}

		/// <summary>
		/// Parent never returns null: a parent that is not a CommandBarControl leads to the
		/// ApplicationException at the end.
		/// </summary>
		public ICommandBarControl Parent
		{
	
			get
			{
				if(_vcCommandBar!=null)
				{
					CommandBarControl ctrl=_vcCommandBar.Parent as CommandBarControl;
					if(ctrl!=null)
					{
						return VCommandBarControl.Wrap(ctrl);
					}
				}
				throw new System.ApplicationException();
			}


		}

		public int Index
		{
			get
			{
				if(_vcCommandBar!=null)
					return _vcCommandBar.Index;
				throw new System.ApplicationException();
			}
		}

		public string Name
		{
			get
			{
				if(_vcCommandBar!=null)
					return _vcCommandBar.Name;
				throw new System.ApplicationException();
			}
		}
		
		public bool Visible
		{
			get
			{
				if(_vcCommandBar!=null)
					return _vcCommandBar.Visible;
				throw new System.ApplicationException();
			}
			set
			{
				if(_vcCommandBar!=null)
					_vcCommandBar.Visible=value;
				else
					throw new System.ApplicationException();
			}
		}


		/// <summary>
		/// When the COM FindControl returns null, VCommandBarControl.Wrap passes null through, so a
		/// failed search yields null.
		/// </summary>
		public ICommandBarControl FindControl(object Type, object Id, object Tag, object Visible, object Recursive)
		{
			if(_vcCommandBar!=null)
				return VCommandBarControl.Wrap(_vcCommandBar.FindControl(Type, Id, Tag, Visible, Recursive));
			throw new System.ApplicationException();
		}

        /// <summary>
        /// Every exception from the cast path is caught and turned into null, the same result as a
        /// non-matching type.
        /// </summary>
        internal static ICommandBar TryWrap(object commandBarObject)
        {
            try
            {
                return wrap(commandBarObject);
            }
            catch
            {
                return null;
            }
        }


        private static ICommandBar wrap(object commandBarObject)
        {
            CommandBar commandBar = commandBarObject as CommandBar;
            if (commandBar != null)
                return new VCommandBar(commandBar);
            else
                return null;

        }
	}
}
