// Stand-in for Visual Studio's OLE interop API (Microsoft.VisualStudio.OLE.Interop): only the members AlneRio's files call.

namespace Microsoft.VisualStudio.OLE.Interop
{
	public interface IServiceProvider
	{
		int QueryService(ref System.Guid guidService, ref System.Guid riid, out System.IntPtr ppvObject);
	}
}
