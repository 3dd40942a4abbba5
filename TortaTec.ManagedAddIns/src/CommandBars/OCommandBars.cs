/*
 * Adapts the Office CommandBars collection to ICommandBars. TryWrap turns a matching object into
 * an OCommandBars and anything else into null. The indexer returns bars as OCommandBar, and
 * FindControl and FindControls route results through the Office control and collection wrappers.
 */
using System;
using Microsoft.Office.Core;

namespace TortaTec.ManagedAddIns.CommandBars
{
	using CommandBars = Microsoft.Office.Core.CommandBars;
	internal class OCommandBars : ICommandBars
	{
		private CommandBars _ocCommandBars;

		/// <summary>
		/// Any exception during the cast or construction is swallowed and reported as null, letting
		/// CommandBarsFactory fall back to VCommandBars.
		/// </summary>
		internal static ICommandBars TryWrap(object commandBarsObject)
		{
			try
			{
				return wrap(commandBarsObject);
			}
			catch 
			{
				return null;
			}
		}

		private static ICommandBars wrap(object commandBarsObject)
		{
			CommandBars commandBars = commandBarsObject as CommandBars;
			if(commandBars!=null)
				return new OCommandBars(commandBars);
			else
				return null;
		}

		/// <summary>
		/// Takes object and checks the type itself, throwing when the cast fails. Direct
		/// construction therefore never leaves _ocCommandBars null.
		/// </summary>
		public OCommandBars(object commandBars)
		{
			_ocCommandBars = commandBars as CommandBars;
			if(_ocCommandBars!=null)
				return;

			throw new System.ApplicationException("Not of supported CommandBars type.");

		}
		/// <summary>
		/// A null result from the Office FindControl comes back as null through
		/// OCommandBarControl.Wrap.
		/// </summary>
		public ICommandBarControl FindControl(object Type, object Id, object Tag, object Visible)
		{
			if(_ocCommandBars!=null)
				return OCommandBarControl.Wrap(_ocCommandBars.FindControl(Type, Id, Tag, Visible));
			throw new System.ApplicationException();
		}

		
		public ICommandBarControls FindControls(object Type, object Id, object Tag, object Visible)
		{
			if(_ocCommandBars!=null)
			{
				//CommandBars.FindControls can return null
				//To prevent an exception we check for the null here
				CommandBarControls ocCommandBarControls=_ocCommandBars.FindControls(Type, Id, Tag, Visible);
				
				// Callers therefore receive null rather than an empty wrapper, and must check for
				// it before using Count or the indexer.
				if(ocCommandBarControls==null)
					return null;
				else
					return new OCommandBarControls(ocCommandBarControls);
			}

			throw new System.ApplicationException();
		}
	
		
		/// <summary>
		/// Each read builds a new OCommandBar directly without TryWrap, since the Office indexer
		/// already returns a typed CommandBar.
		/// </summary>
		public ICommandBar this[object index]
		{
			get
			{
				if(_ocCommandBars!=null)
					return new OCommandBar(_ocCommandBars[index]);
				throw new System.ApplicationException();
			}
		}
	}
}
