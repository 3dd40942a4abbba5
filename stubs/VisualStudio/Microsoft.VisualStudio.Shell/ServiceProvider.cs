// Stand-in for Visual Studio's managed shell API (Microsoft.VisualStudio.Shell): the files only import the namespace.

namespace Microsoft.VisualStudio.Shell
{
	/// <summary>
	/// ISolutionBuilder.cs imports this namespace and uses none of it; a namespace exists only with a type in it.
	/// ServiceProvider is the type of it that the build code (getting IVs* services from the DTE) could use; no member is called.
	/// </summary>
	public class ServiceProvider
	{
	}
}
