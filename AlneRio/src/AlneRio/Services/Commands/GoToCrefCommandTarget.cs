/*
 * Moves the editor to the source element named by an XML documentation cref string. Exec receives
 * the cref through VariantIn, resolves it to a code element across the solution, opens that
 * element's file in a text view and places the caret at its navigation point. The lookup tries an
 * exact match first and, for crefs without a parameter list, a second lookup with the extra flag
 * set to false.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using Microsoft.VisualStudio.OLE.Interop;
using System.Security.Permissions;
using System.Diagnostics;
using EnvDTE;
using TortaTec.Xml.Documentation;

namespace AlneRio.Services.Commands
{
	/// <summary>
	/// The GoToCrefCommandTarget allows hyperlinks in Visual Studio to find 
	/// elements of a file using the standard XML Documentation crumb trail.
	/// </summary>
	public class GoToCrefCommandTarget : Component, IDTCommandTarget
	{
		public void Exec( string CmdName, vsCommandExecOption ExecuteOption, ref object VariantIn, ref object VariantOut, ref bool handled )
		{
			// Set first, so the command counts as handled even when it returns early or throws.
			handled = true;
			DTE dte = (DTE)GetService( typeof( DTE ) );

			string cref = VariantIn as string;
			// A non-string, null or empty argument is traced and ignored.
			if( cref == null || cref.Length == 0 )
			{
				Trace.WriteLine( "No cref was passed." );
				return;
			}
			
			CodeElement element = findCodeElement( dte, cref );
			if( element == null )
			{
				string solutionName = Path.GetFileNameWithoutExtension( dte.Solution.FileName );
				string message = String.Format( "Couldn't find cref '{0}' in '{1}' solution.", cref, solutionName );
				// An unresolved cref throws, naming the solution file without its extension.
				throw new ApplicationException( message );
			}

			ProjectItem item = element.ProjectItem;
			// Open the item.
			item.Open( EnvDTE.Constants.vsViewKindTextView );
			TextDocument document = (TextDocument)item.Document.Object( "TextDocument" );

			// The navigation point is the element's preferred caret position; TryToShow scrolls it
			// into view.
			TextPoint startPoint = element.GetStartPoint( vsCMPart.vsCMPartNavigate );
			document.Selection.MoveToPoint( startPoint, false );
			startPoint.TryToShow();
		}

		/// <summary>
		/// Returns null when neither lookup finds the element.
		/// </summary>
		static CodeElement findCodeElement( DTE dte, string cref )
		{
			CodeElement element = CodeElementUtilities.FindCodeElement( dte, cref );
			if( element != null )
				return element;

			// try to find the element if it has no parentheses
			if( !hasParameters( cref ) )
			{
				element = CodeElementUtilities.FindCodeElement( dte, cref, false );
				if( element != null )
					return element;
			}

			return null;
		}

		static bool hasParameters( string cref )
		{
			XmlName xmlName = XmlDocumentationUtilities.ParseXmlName( cref );
			// A non-null Parameters means the cref carries a parameter list.
			return xmlName.Parameters != null;
		}

		public void QueryStatus( string CmdName, vsCommandStatusTextWanted NeededText, ref vsCommandStatus StatusOption, ref object CommandText )
		{
			// Always enabled; an empty cref is handled inside Exec.
			StatusOption = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
		}
	}
}
