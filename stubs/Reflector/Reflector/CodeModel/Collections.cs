// Stand-in for .NET Reflector's code model (namespace Reflector.CodeModel): only the members AlneRio's files call.
using System.Collections;

namespace Reflector.CodeModel
{
	public interface ITypeDeclarationCollection : IEnumerable
	{
	}

	public interface IFieldDeclarationCollection : IEnumerable
	{
	}

	public interface IMethodDeclarationCollection : IEnumerable
	{
	}

	public interface IPropertyDeclarationCollection : IEnumerable
	{
	}

	public interface IEventDeclarationCollection : IEnumerable
	{
	}

	public interface IModuleCollection : IEnumerable
	{
	}

	public interface IAssemblyCollection : IEnumerable
	{
	}
}
