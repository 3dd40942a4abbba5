/*
 * Exposes an Office CommandBarControls collection through Count and an indexer. Each fetched item
 * is wrapped through OCommandBarControl.Wrap, so it comes back as its button, popup, combo box or
 * base wrapper.
 */
using System;
using Microsoft.Office.Core;

namespace TortaTec.ManagedAddIns.CommandBars
{
	/// <summary>
	/// Summary description for OCommandBarControls.
	/// </summary>
	internal partial class OCommandBarControls : ICommandBarControls
	{
		private CommandBarControls _ocCommandBarControls;
		public OCommandBarControls(CommandBarControls commandBarControls) 
		{
			_ocCommandBarControls = commandBarControls;
		}
		public int Count
		{
			get
			{
				if(_ocCommandBarControls!=null)
					return _ocCommandBarControls.Count;
				throw new System.ApplicationException();
			}
		}

		/// <summary>
		/// A new wrapper is built on every read, so two reads of the same index give different
		/// wrapper objects around the same control.
		/// </summary>
		public ICommandBarControl this[object index]
		{
			get
			{
				if(_ocCommandBarControls!=null)
					return OCommandBarControl.Wrap(_ocCommandBarControls[index]);
				throw new System.ApplicationException();
			}
		}

	}
}
