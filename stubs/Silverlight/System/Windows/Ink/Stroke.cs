// Stand-in for Silverlight's System.Windows.Ink namespace: SilverlightExecute.ProxyApplication's files only import it
// (using System.Windows.Ink;) and call nothing in it; a namespace exists in an assembly only through a type, so this one type is declared.
namespace System.Windows.Ink
{
	public sealed class Stroke
	{
	}
}
