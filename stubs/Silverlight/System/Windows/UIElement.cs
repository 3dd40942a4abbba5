// Stand-in for Silverlight's System.Windows.UIElement: only what SilverlightExecute.ProxyApplication's files use (the type itself).
namespace System.Windows
{
	public abstract class UIElement
	{
	}
}
