// Stand-in for .NET Reflector's code model (namespace Reflector.CodeModel): only the members AlneRio's files call.

namespace Reflector.CodeModel
{
	public interface IMemberReference
	{
		string Name { get; }
		IType DeclaringType { get; }
	}

	public enum MethodCallingConvention
	{
		Default,
		VariableArguments,
	}

	public interface IMethodReference : IMemberReference
	{
		IParameterDeclarationCollection Parameters { get; }
		MethodCallingConvention CallingConvention { get; }
		IMethodReturnType ReturnType { get; }
		ITypeCollection GenericArguments { get; }
	}

	public interface IMethodDeclaration : IMethodReference
	{
	}

	public interface IMethodReturnType
	{
		IType Type { get; }
	}

	public interface IParameterDeclarationCollection
	{
		int Count { get; }
		IParameterDeclaration this[int index] { get; }
	}

	public interface IParameterDeclaration
	{
		IType ParameterType { get; }
	}

	public interface IFieldDeclaration : IMemberReference
	{
	}

	public interface IPropertyDeclaration : IMemberReference
	{
		IParameterDeclarationCollection Parameters { get; }
	}

	public interface IEventDeclaration : IMemberReference
	{
	}
}
