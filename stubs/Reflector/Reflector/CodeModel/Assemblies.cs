// Stand-in for .NET Reflector's code model (namespace Reflector.CodeModel): only the members AlneRio's files call.

namespace Reflector.CodeModel
{
	public interface IAssemblyManager
	{
		IAssemblyCollection Assemblies { get; }
	}

	public interface IAssembly
	{
		IModuleCollection Modules { get; }
	}

	public interface IModule
	{
		string Location { get; }
		ITypeDeclarationCollection Types { get; }
	}

	public interface IAssemblyCache
	{
	}
}
