/*
 * Exposes a Visual Studio CommandBarControls collection through Count and an indexer. Each item is
 * wrapped by VCommandBarControl.Wrap into its button, popup, combo box or base wrapper.
 */
using System;
using Microsoft.VisualStudio.CommandBars;

namespace TortaTec.ManagedAddIns.CommandBars
{
	/// <summary>
	/// Summary description for VCommandBarControls.
	/// </summary>
	internal partial class VCommandBarControls : ICommandBarControls
	{
		private CommandBarControls _vcCommandBarControls;
		public VCommandBarControls(CommandBarControls commandBarControls) 
		{
			_vcCommandBarControls = commandBarControls;
		}
		public int Count
		{
			get
			{
				if(_vcCommandBarControls!=null)
					return _vcCommandBarControls.Count;
				throw new System.ApplicationException();
			}
		}

		/// <summary>
		/// Every read creates a fresh wrapper, so repeated reads of one index return distinct
		/// objects around the same control.
		/// </summary>
		public ICommandBarControl this[object index]
		{
			get
			{
				if(_vcCommandBarControls!=null)
					return VCommandBarControl.Wrap(_vcCommandBarControls[index]);
				throw new System.ApplicationException();
			}
		}

	}
}
