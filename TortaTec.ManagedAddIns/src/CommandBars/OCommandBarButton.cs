/*
 * Extends the Office control wrapper with button features. The Picture and Mask setters convert a
 * System.Drawing.Image through IconUtilities.CreatePictureDisp before assigning it to the wrapped
 * button. RegisterClickEventHandler stores a ClickHandler that relays the COM click to a .NET
 * EventHandler.
 */
using System;
using System.Drawing;
using Microsoft.Office.Core;

namespace TortaTec.ManagedAddIns.CommandBars
{
	/// <summary>
	/// Summary description for OCommandBarButton.
	/// </summary>
	internal partial class OCommandBarButton : OCommandBarControl, ICommandBarButton
	{
		private CommandBarButton _ocCommandBarButton;
		public OCommandBarButton(CommandBarButton commandBarButton) : base (commandBarButton)
		{
			_ocCommandBarButton = commandBarButton;
		}

		public Image Picture
		{
			set
			{
				if(_ocCommandBarButton!=null)
				{
					stdole.IPictureDisp pic=IconUtilities.CreatePictureDisp(value);
					_ocCommandBarButton.Picture=pic;
				}

				else
					throw new System.ApplicationException();
			}
		}


		public Image Mask
		{
			set
			{
				if(_ocCommandBarButton!=null)
				{
					stdole.IPictureDisp pic=IconUtilities.CreatePictureDisp(value);
					_ocCommandBarButton.Mask=pic;
				}

				else
					throw new System.ApplicationException();
			}
		}

		/// <summary>
		/// Holding the ClickHandler in a field keeps it reachable as long as this wrapper is;
		/// calling RegisterClickEventHandler again replaces it.
		/// </summary>
		ClickHandler clickHandler;
		/// <summary>
		/// When no button is wrapped, this returns silently instead of throwing like the other
		/// members do.
		/// </summary>
		public void RegisterClickEventHandler(EventHandler clickHandler)
		{
			if(_ocCommandBarButton!=null)
			{
				this.clickHandler=new ClickHandler(this, _ocCommandBarButton, clickHandler);
			}
		}

		private partial class ClickHandler
		{
			private ICommandBarButton sender;
			private EventHandler clickHandler;
			private _CommandBarButtonEvents_ClickEventHandler ocClickEventHandler;

			private ClickHandler(ICommandBarButton sender, EventHandler clickHandler)
			{
				this.sender=sender;
				this.clickHandler=clickHandler;
			}

			/// <summary>
			/// The click is forwarded only when the clicked control's Caption equals the sender
			/// wrapper's Caption. CancelDefault is left unchanged.
			/// </summary>
			private void ocCommandBarButton_Click(CommandBarButton Ctrl, ref bool CancelDefault)
			{
				if(Ctrl.Caption==sender.Caption)
					invoke();
			}

			/// <summary>
			/// Exceptions thrown by the .NET handler are written to Trace and not propagated back
			/// into the COM event call.
			/// </summary>
			private void invoke()
			{
				try
				{
					clickHandler(sender, EventArgs.Empty);
				}
				catch(Exception ex)
				{
					System.Diagnostics.Trace.WriteLine(ex);
				}
			}
		}
	}
}
