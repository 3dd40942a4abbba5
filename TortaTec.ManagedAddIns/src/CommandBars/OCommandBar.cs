/*
 * Adapts a Microsoft.Office.Core CommandBar to ICommandBar. TryWrap returns null for any object
 * that is not such a command bar, so the factories can move on to the next wrapper. Each member
 * forwards to the wrapped bar and throws ApplicationException when the field is null. Child
 * controls come back through OCommandBarControls, and the parent and found controls come back
 * through OCommandBarControl.Wrap.
 */
using System;
using Microsoft.Office.Core;

namespace TortaTec.ManagedAddIns.CommandBars
{
	/// <summary>
	/// Summary description for OCommandBar.
	/// </summary>
	internal class OCommandBar : ICommandBar
	{
		private CommandBar _ocCommandBar;

		/// <summary>
		/// Any exception raised while casting or wrapping is swallowed and reported as null, the
		/// same result as a type mismatch.
		/// </summary>
		internal static ICommandBar TryWrap(object commandBar)
		{
			try
			{
				return wrap(commandBar);
			}
			catch
			{
				return null;
			}
		}

		private static ICommandBar wrap(object commandBar)
		{
			CommandBar ocCommandBar=commandBar as CommandBar;
			if(ocCommandBar!=null)
				return new OCommandBar(ocCommandBar);
			else
				return null;
		}

		/// <summary>
		/// Accepts null without complaint; the null checks in the members below then turn every
		/// call into an ApplicationException.
		/// </summary>
		public OCommandBar(CommandBar commandBar)
		{
			_ocCommandBar = commandBar;
		}

		public object WrappedObject
		{
			get
			{
				if(_ocCommandBar!=null)
					return _ocCommandBar;
				throw new System.ApplicationException();
			}
		}

		public ICommandBarControls Controls
		{
			get
			{
				if(_ocCommandBar!=null)
					return new OCommandBarControls(_ocCommandBar.Controls);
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
				if(_ocCommandBar!=null)
				{
					CommandBarControl ctrl=_ocCommandBar.Parent as CommandBarControl;
					if(ctrl!=null)
					{
						return OCommandBarControl.Wrap(ctrl);
					}
				}
				throw new System.ApplicationException();
			}
		}

		public int Index
		{
			get
			{
				if(_ocCommandBar!=null)
					return _ocCommandBar.Index;
				throw new System.ApplicationException();
			}
		}

		public string Name
		{
			get
			{
				if(_ocCommandBar!=null)
					return _ocCommandBar.Name;
				throw new System.ApplicationException();
			}
		}

		public bool Visible
		{
			get
			{
				if(_ocCommandBar!=null)
					return _ocCommandBar.Visible;
				throw new System.ApplicationException();
			}
			set
			{
				if(_ocCommandBar!=null)
					_ocCommandBar.Visible=value;
				else
					throw new System.ApplicationException();
			}
		}

		/// <summary>
		/// When the Office FindControl call returns null, OCommandBarControl.Wrap passes null
		/// through, so a failed search yields null rather than an exception.
		/// </summary>
		public ICommandBarControl FindControl(object Type, object Id, object Tag, object Visible, object Recursive)
		{
			if(_ocCommandBar!=null)
				return OCommandBarControl.Wrap(_ocCommandBar.FindControl(Type, Id, Tag, Visible, Recursive));
			throw new System.ApplicationException();
		}
	}
}
