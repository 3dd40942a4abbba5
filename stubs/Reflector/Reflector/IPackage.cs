// Stand-in for .NET Reflector's add-in API (namespace Reflector): only the members AlneRio's files call.
using System;

namespace Reflector
{
	public interface IPackage
	{
		void Load(IServiceProvider serviceProvider);
		void Unload();
	}
}
