// Stand-in for .NET Reflector (Reflector.exe): its code model of the loaded assemblies, read with System.Reflection.
using System;
using System.Collections;
using System.Reflection;
using Reflector.CodeModel;

namespace Reflector.StandIn
{
	/// <summary>One list for every collection of the code model.</summary>
	internal class ItemList : ArrayList, ITypeDeclarationCollection, IFieldDeclarationCollection, IMethodDeclarationCollection,
		IPropertyDeclarationCollection, IEventDeclarationCollection, IModuleCollection, IAssemblyCollection, ITypeCollection,
		IParameterDeclarationCollection, IArrayDimensionCollection
	{
		IType ITypeCollection.this[int index] { get { return (IType) this[index]; } }
		IParameterDeclaration IParameterDeclarationCollection.this[int index] { get { return (IParameterDeclaration) this[index]; } }
		IArrayDimension IArrayDimensionCollection.this[int index] { get { return (IArrayDimension) this[index]; } }
	}

	/// <summary>The assemblies open in the browser (public: AlneRio's tests resolve crefs over it).</summary>
	public class AssemblyManager : IAssemblyManager
	{
		private readonly ItemList assemblies = new ItemList();

		public IAssemblyCollection Assemblies { get { return assemblies; } }

		public IModule Load(string location)
		{
			foreach (AssemblyModel loaded in assemblies)
				if (String.Equals(loaded.Module.Location, location, StringComparison.OrdinalIgnoreCase)) return loaded.Module;
			// Assembly.LoadFrom loads the assembly into this process, so GetTypes can throw
			// ReflectionTypeLoadException when a dependency is missing, and Unload only drops the
			// model from the list while the assembly stays loaded. .NET Reflector instead reads an
			// assembly's metadata from the file without running it.
			AssemblyModel assembly = new AssemblyModel(Assembly.LoadFrom(location));
			assemblies.Add(assembly);
			return assembly.Module;
		}

		public void Unload(string location)
		{
			foreach (AssemblyModel loaded in assemblies)
				if (String.Equals(loaded.Module.Location, location, StringComparison.OrdinalIgnoreCase))
				{
					assemblies.Remove(loaded);
					return;
				}
		}
	}

	internal class AssemblyCache : IAssemblyCache
	{
	}

	internal class AssemblyModel : IAssembly
	{
		private readonly ItemList modules = new ItemList();

		public AssemblyModel(Assembly assembly)
		{
			modules.Add(new ModuleModel(assembly));
		}

		public ModuleModel Module { get { return (ModuleModel) modules[0]; } }
		public IModuleCollection Modules { get { return modules; } }
	}

	internal class ModuleModel : IModule
	{
		private readonly Assembly assembly;
		private readonly Hashtable types = new Hashtable();
		private ItemList topLevel;

		public ModuleModel(Assembly assembly)
		{
			this.assembly = assembly;
		}

		public string Location { get { return assembly.Location; } }

		public ITypeDeclarationCollection Types
		{
			get
			{
				if (topLevel == null)
				{
					topLevel = new ItemList();
					foreach (Type type in assembly.GetTypes())
						if (type.DeclaringType == null) topLevel.Add(Declaration(type));
				}
				return topLevel;
			}
		}

		/// <summary>The declaration of a type of this module (one object per type).</summary>
		public TypeModel Declaration(Type type)
		{
			TypeModel model = (TypeModel) types[type];
			if (model == null) types[type] = model = new TypeModel(this, type);
			return model;
		}

		/// <summary>A type as a signature names it: arrays, references, pointers, generic parameters or a type.</summary>
		public IType TypeOf(Type type)
		{
			if (type.IsArray) return new ArrayTypeModel(TypeOf(type.GetElementType()), type.GetArrayRank());
			if (type.IsByRef) return new ReferenceTypeModel(TypeOf(type.GetElementType()));
			if (type.IsPointer) return new PointerTypeModel(TypeOf(type.GetElementType()));
			if (type.IsGenericParameter) return new GenericArgumentModel(this, type);
			if (type.IsGenericType && !type.IsGenericTypeDefinition)
				return new TypeModel(this, type);
			return Declaration(type);
		}
	}

	internal class TypeModel : ITypeDeclaration
	{
		private readonly ModuleModel module;
		private readonly Type type;

		public TypeModel(ModuleModel module, Type type)
		{
			this.module = module;
			this.type = type;
		}

		public Type Type { get { return type; } }

		public string Name
		{
			get
			{
				int tick = type.Name.IndexOf('`');
				return tick < 0 ? type.Name : type.Name.Substring(0, tick);
			}
		}

		public string Namespace { get { return type.DeclaringType == null ? type.Namespace ?? "" : ""; } }

		public object Owner { get { return type.DeclaringType != null ? (object) module.Declaration(type.DeclaringType) : module; } }

		/// <summary>The generic parameters or arguments, a nested type's outer ones included.</summary>
		public ITypeCollection GenericArguments
		{
			get
			{
				ItemList list = new ItemList();
				foreach (Type argument in type.GetGenericArguments()) list.Add(module.TypeOf(argument));
				return list;
			}
		}

		public ITypeDeclaration Resolve()
		{
			return type.IsGenericType && !type.IsGenericTypeDefinition ? module.Declaration(type.GetGenericTypeDefinition()) : this;
		}

		private const BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

		public IFieldDeclarationCollection Fields { get { return list(type.GetFields(Declared)); } }
		public IMethodDeclarationCollection Methods
		{
			get
			{
				ItemList methods = list(type.GetMethods(Declared));
				methods.AddRange(list(type.GetConstructors(Declared)));
				return methods;
			}
		}
		public IPropertyDeclarationCollection Properties { get { return list(type.GetProperties(Declared)); } }
		public IEventDeclarationCollection Events { get { return list(type.GetEvents(Declared)); } }
		public ITypeDeclarationCollection NestedTypes
		{
			get
			{
				ItemList nested = new ItemList();
				foreach (Type nestedType in type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)) nested.Add(module.Declaration(nestedType));
				return nested;
			}
		}

		private ItemList list(MemberInfo[] members)
		{
			ItemList list = new ItemList();
			foreach (MemberInfo member in members) list.Add(MemberModel.Create(module, member));
			return list;
		}

		public override string ToString()
		{
			return type.FullName;
		}
	}

	internal class ArrayTypeModel : IArrayType, IArrayDimension
	{
		private readonly IType elementType;
		private readonly ItemList dimensions = new ItemList();

		public ArrayTypeModel(IType elementType, int rank)
		{
			this.elementType = elementType;
			for (int i = 0; i < rank; i++) dimensions.Add(this);
		}

		public IType ElementType { get { return elementType; } }
		public IArrayDimensionCollection Dimensions { get { return dimensions; } }
		public int LowerBound { get { return -1; } }
		public int UpperBound { get { return -1; } }
	}

	internal class ReferenceTypeModel : IReferenceType
	{
		private readonly IType elementType;

		public ReferenceTypeModel(IType elementType)
		{
			this.elementType = elementType;
		}

		public IType ElementType { get { return elementType; } }
	}

	internal class PointerTypeModel : IPointerType
	{
		private readonly IType elementType;

		public PointerTypeModel(IType elementType)
		{
			this.elementType = elementType;
		}

		public IType ElementType { get { return elementType; } }
	}

	/// <summary>A generic parameter where a signature uses it: its owner (type or method) and position.</summary>
	internal class GenericArgumentModel : IGenericArgument
	{
		private readonly ModuleModel module;
		private readonly Type type;

		public GenericArgumentModel(ModuleModel module, Type type)
		{
			this.module = module;
			this.type = type;
		}

		public int Position { get { return type.GenericParameterPosition; } }
		public object Owner { get { return type.DeclaringMethod != null ? (object) MemberModel.Create(module, type.DeclaringMethod) : module.Declaration(type.DeclaringType); } }
	}

	internal class FieldModel : MemberModel, IFieldDeclaration
	{
		public FieldModel(ModuleModel module, MemberInfo member) : base(module, member)
		{
		}
	}

	internal class PropertyModel : MemberModel, IPropertyDeclaration
	{
		public PropertyModel(ModuleModel module, MemberInfo member) : base(module, member)
		{
		}
	}

	internal class EventModel : MemberModel, IEventDeclaration
	{
		public EventModel(ModuleModel module, MemberInfo member) : base(module, member)
		{
		}
	}

	internal class MethodModel : MemberModel, IMethodDeclaration, IMethodReturnType
	{
		public MethodModel(ModuleModel module, MemberInfo member) : base(module, member)
		{
		}
	}

	internal class MemberModel
	{
		private readonly ModuleModel module;
		private readonly MemberInfo member;

		protected MemberModel(ModuleModel module, MemberInfo member)
		{
			this.module = module;
			this.member = member;
		}

		public static MemberModel Create(ModuleModel module, MemberInfo member)
		{
			if (member is FieldInfo) return new FieldModel(module, member);
			if (member is PropertyInfo) return new PropertyModel(module, member);
			if (member is EventInfo) return new EventModel(module, member);
			return new MethodModel(module, member);
		}

		public MemberInfo Member { get { return member; } }
		public string Name { get { return member.Name; } }
		public IType DeclaringType { get { return module.Declaration(member.DeclaringType); } }

		public IParameterDeclarationCollection Parameters
		{
			get
			{
				ItemList list = new ItemList();
				ParameterInfo[] parameters = member is PropertyInfo ? ((PropertyInfo) member).GetIndexParameters() : ((MethodBase) member).GetParameters();
				foreach (ParameterInfo parameter in parameters) list.Add(new ParameterModel(module.TypeOf(parameter.ParameterType)));
				return list;
			}
		}

		public MethodCallingConvention CallingConvention
		{
			get { return (((MethodBase) member).CallingConvention & CallingConventions.VarArgs) != 0 ? MethodCallingConvention.VariableArguments : MethodCallingConvention.Default; }
		}

		public IMethodReturnType ReturnType { get { return (IMethodReturnType) this; } }

		public IType Type { get { return module.TypeOf(member is MethodInfo ? ((MethodInfo) member).ReturnType : typeof(void)); } }

		public ITypeCollection GenericArguments
		{
			get
			{
				ItemList list = new ItemList();
				if (member is MethodInfo)
					foreach (Type argument in ((MethodInfo) member).GetGenericArguments()) list.Add(module.TypeOf(argument));
				return list;
			}
		}

		/// <summary>The method's metadata token (Go To Source Code reads it to find the method in the PDB).</summary>
		public int MetadataToken()
		{
			return member.MetadataToken;
		}

		public override string ToString()
		{
			return member.DeclaringType.FullName + "." + member.Name;
		}
	}

	internal class ParameterModel : IParameterDeclaration
	{
		private readonly IType parameterType;

		public ParameterModel(IType parameterType)
		{
			this.parameterType = parameterType;
		}

		public IType ParameterType { get { return parameterType; } }
	}
}
