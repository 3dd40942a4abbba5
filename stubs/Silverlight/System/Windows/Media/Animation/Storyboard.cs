// Stand-in for Silverlight's System.Windows.Media.Animation namespace: SilverlightExecute.ProxyApplication's files only import it
// (using System.Windows.Media.Animation;) and call nothing in it; a namespace exists in an assembly only through a type, so this one type is declared.
namespace System.Windows.Media.Animation
{
	public sealed class Storyboard
	{
	}
}
