/*
 * Top-level collection of command bars that finds one or many controls by loosely typed criteria
 * and indexes bars by an object key.
 */
using System;
using Microsoft.VisualStudio.CommandBars;

namespace TortaTec.ManagedAddIns.CommandBars
{
	public interface ICommandBars
	{
		ICommandBarControl FindControl(object Type, object Id, object Tag, object Visible);
		ICommandBarControls FindControls(object Type, object Id, object Tag, object Visible);

		ICommandBar this[object index]
		{ get; }
	}

}
