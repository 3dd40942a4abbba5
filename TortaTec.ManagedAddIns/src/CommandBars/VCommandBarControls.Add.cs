/*
 * Adds a control to the wrapped Visual Studio control collection, casting the type to that
 * library's MsoControlType and wrapping the result, or throws ApplicationException when nothing is
 * wrapped.
 */
using System;
using Microsoft.VisualStudio.CommandBars;

namespace TortaTec.ManagedAddIns.CommandBars
{
	internal partial class VCommandBarControls
	{
		public ICommandBarControl Add(MsoControlType Type, object Id, object Parameter, object Before, object Temporary)
		{
			if(_vcCommandBarControls!=null)
				return VCommandBarControl.Wrap(_vcCommandBarControls.Add((Microsoft.VisualStudio.CommandBars.MsoControlType)Type, Id, Parameter, Before, Temporary));
			throw new System.ApplicationException();
		}
	}
}
