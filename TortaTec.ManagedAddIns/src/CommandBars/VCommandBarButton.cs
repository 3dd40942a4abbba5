/*
 * Visual Studio counterpart of OCommandBarButton. Picture and Mask convert a System.Drawing.Image
 * with IconUtilities.ImageToStdPicture before assigning it. RegisterClickEventHandler stores a
 * ClickHandler that forwards clicks to a .NET EventHandler when the captions match.
 */
using System;
using System.Drawing;
using Microsoft.VisualStudio.CommandBars;

namespace TortaTec.ManagedAddIns.CommandBars
{
	/// <summary>
	/// Summary description for VCommandBarButton.
	/// </summary>
	internal partial class  VCommandBarButton:VCommandBarControl, ICommandBarButton
	{
		private CommandBarButton _vcCommandBarButton;
		public VCommandBarButton(CommandBarButton commandBarButton) : base (commandBarButton)
		{
			_vcCommandBarButton = commandBarButton;
		}

		public Image Picture
		{
            set
            {
                if (_vcCommandBarButton != null)
                {
                    stdole.StdPicture pic = IconUtilities.ImageToStdPicture(value);
                    _vcCommandBarButton.Picture = pic;
                }

                else
                    throw new System.ApplicationException();
            }
		}

		/// <summary>
		/// Unlike Picture, a failure while assigning Mask is written to Trace and swallowed, so
		/// this setter does not throw when the COM call rejects the mask. A null wrapped button
		/// still throws.
		/// </summary>
		public Image Mask
		{
			set
			{
				if(_vcCommandBarButton!=null)
				{
                    stdole.StdPicture pic = IconUtilities.ImageToStdPicture(value);
                    try
                    {
                        _vcCommandBarButton.Mask = pic;
                    }
                    catch (Exception ex)
                    { 
                        System.Diagnostics.Trace.WriteLine(ex);
                    }
				}
				else
					throw new System.ApplicationException();
			}
		}
		/// <summary>
		/// The field keeps the ClickHandler reachable for the wrapper's lifetime; registering again
		/// replaces the earlier handler.
		/// </summary>
		ClickHandler clickHandler;
		/// <summary>
		/// Does nothing when no button is wrapped, rather than throwing.
		/// </summary>
		public void RegisterClickEventHandler(EventHandler clickHandler)
		{
			if(_vcCommandBarButton!=null)
			{
				this.clickHandler=new ClickHandler(this, _vcCommandBarButton, clickHandler);
			}
		}

		private partial class ClickHandler
		{
			private ICommandBarButton sender;
			private EventHandler clickHandler;
			private _CommandBarButtonEvents_ClickEventHandler vcClickEventHandler;

			private ClickHandler(ICommandBarButton sender, EventHandler clickHandler)
			{
				this.sender=sender;
				this.clickHandler=clickHandler;

			}

			/// <summary>
			/// CancelDefault is an sbyte here, where the Office event uses bool; the handler leaves
			/// it unchanged. The click is forwarded only when the clicked control's Caption equals
			/// the sender's Caption.
			/// </summary>
			private void vcCommandBarButton_Click(CommandBarButton Ctrl, ref sbyte CancelDefault)
			{
				if(Ctrl.Caption==sender.Caption)
				    invoke();
			}

			/// <summary>
			/// Exceptions from the .NET handler are traced and kept from reaching the COM event
			/// source.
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
