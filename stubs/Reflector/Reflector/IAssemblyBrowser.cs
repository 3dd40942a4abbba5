// Stand-in for .NET Reflector's add-in API (namespace Reflector): only the members AlneRio's files call.

namespace Reflector
{
	public interface IAssemblyBrowser
	{
		object ActiveItem { get; }
	}
}
