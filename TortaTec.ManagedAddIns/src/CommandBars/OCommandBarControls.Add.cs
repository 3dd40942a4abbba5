/*
 * Adds a control to the wrapped Office control collection, casting the type to Office's
 * MsoControlType and wrapping the result, or throws ApplicationException when nothing is wrapped.
 */
using System;
using Microsoft.Office.Core;

namespace TortaTec.ManagedAddIns.CommandBars
{
	internal partial class OCommandBarControls
	{
		public ICommandBarControl Add(MsoControlType Type, object Id, object Parameter, object Before, object Temporary)
		{
			if(_ocCommandBarControls!=null)
				return OCommandBarControl.Wrap(_ocCommandBarControls.Add((Microsoft.Office.Core.MsoControlType)Type, Id, Parameter, Before, Temporary));
			throw new System.ApplicationException();
		}
	}
}
