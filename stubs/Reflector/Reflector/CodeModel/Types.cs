// Stand-in for .NET Reflector's code model (namespace Reflector.CodeModel): only the members AlneRio's files call.

namespace Reflector.CodeModel
{
	public interface IType
	{
	}

	public interface ITypeCollection
	{
		int Count { get; }
		IType this[int index] { get; }
	}

	public interface ITypeReference : IType
	{
		string Name { get; }
		string Namespace { get; }
		object Owner { get; }
		ITypeCollection GenericArguments { get; }
		ITypeDeclaration Resolve();
	}

	public interface ITypeDeclaration : ITypeReference
	{
		IFieldDeclarationCollection Fields { get; }
		IMethodDeclarationCollection Methods { get; }
		IPropertyDeclarationCollection Properties { get; }
		IEventDeclarationCollection Events { get; }
		ITypeDeclarationCollection NestedTypes { get; }
	}

	public interface IArrayType : IType
	{
		IType ElementType { get; }
		IArrayDimensionCollection Dimensions { get; }
	}

	public interface IArrayDimensionCollection
	{
		int Count { get; }
		IArrayDimension this[int index] { get; }
	}

	public interface IArrayDimension
	{
		int LowerBound { get; }
		int UpperBound { get; }
	}

	public interface IReferenceType : IType
	{
		IType ElementType { get; }
	}

	public interface IPointerType : IType
	{
		IType ElementType { get; }
	}

	public interface IOptionalModifier : IType
	{
		IType ElementType { get; }
	}

	public interface IRequiredModifier : IType
	{
		IType ElementType { get; }
	}

	public interface IGenericParameter : IType
	{
		string Name { get; }
	}

	public interface IGenericArgument : IType
	{
		object Owner { get; }
		int Position { get; }
	}
}
