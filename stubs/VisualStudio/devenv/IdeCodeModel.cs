// Stand-in for Visual Studio's IDE (devenv.exe): the C# code model (FileCodeModel, CodeModel, code elements), made
// from the syntax trees and symbols of Microsoft.CodeAnalysis.CSharp.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using EnvDTE;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace DevEnv
{
	/// <summary>A project's code model: its files' namespaces merged into one tree, over one compilation.</summary>
	public class IdeCodeModel : CodeModel
	{
		public const string CSharpLanguage = "{B5E9BD34-6D3E-4B5D-925E-8A43B79820B4}";

		private readonly IdeProject project;
		private CSharpCompilation compilation;

		public IdeCodeModel(IdeProject project)
		{
			this.project = project;
		}

		public string Language { get { return CSharpLanguage; } }
		public Project Parent { get { return project; } }

		public CSharpCompilation Compilation
		{
			get
			{
				if (compilation != null) return compilation;
				List<SyntaxTree> trees = new List<SyntaxTree>();
				foreach (IdeProjectItem item in files(project.IdeProjectItems)) trees.Add(((IdeFileCodeModel) item.FileCodeModel).Tree);
				List<MetadataReference> references = new List<MetadataReference>();
				foreach (Type type in new Type[] { typeof(object), typeof(Uri), typeof(Enumerable) })
					references.Add(MetadataReference.CreateFromFile(type.Assembly.Location));
				return compilation = CSharpCompilation.Create(project.Name, trees, references, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
			}
		}

		private static IEnumerable<IdeProjectItem> files(IdeProjectItems items)
		{
			foreach (IdeProjectItem item in items.List)
			{
				if (item.IsFolder)
				{
					foreach (IdeProjectItem file in files(item.IdeProjectItems)) yield return file;
				}
				else if (item.FileCodeModel != null) yield return item;
			}
		}

		public CodeElements CodeElements
		{
			get
			{
				// Only the elements of the project's own files are merged here, while Visual
				// Studio's code model also lists the namespaces of referenced assemblies.
				IdeCodeNamespace root = new IdeCodeNamespace(null, null, "", "", project.Ide);
				foreach (IdeProjectItem item in files(project.IdeProjectItems))
					foreach (IdeCodeElement element in ((IdeFileCodeModel) item.FileCodeModel).Elements) merge(root, element);
				return new IdeCodeElements(root.Children);
			}
		}

		private static void merge(IdeCodeNamespace into, IdeCodeElement element)
		{
			IdeCodeNamespace ns = element as IdeCodeNamespace;
			if (ns == null)
			{
				into.Children.Add(element);
				return;
			}
			IdeCodeNamespace target = into;
			foreach (string part in ns.Name.Split('.'))
			{
				IdeCodeNamespace next = target.Children.OfType<IdeCodeNamespace>().FirstOrDefault(n => n.Name == part);
				if (next == null)
				{
					next = new IdeCodeNamespace(null, null, part, (target.FullName.Length == 0 ? "" : target.FullName + ".") + part, element.DTE);
					target.Children.Add(next);
				}
				target = next;
			}
			foreach (IdeCodeElement child in ns.Children) merge(target, child);
		}
	}

	/// <summary>A C# file's code model, parsed from the file's text.</summary>
	public class IdeFileCodeModel : FileCodeModel
	{
		private readonly IdeProjectItem item;
		private readonly IdeTextDocument text;
		private readonly SyntaxTree tree;
		private List<IdeCodeElement> elements;

		public IdeFileCodeModel(IdeProjectItem item)
		{
			this.item = item;
			text = ((IdeProject) item.ContainingProject).Ide.IdeDocuments.Buffer(item.Path);
			tree = CSharpSyntaxTree.ParseText(text.Text, path: item.Path);
		}

		public SyntaxTree Tree { get { return tree; } }
		public IdeTextDocument Text { get { return text; } }
		public ProjectItem ProjectItem { get { return item; } }

		public SemanticModel SemanticModel
		{
			get { return ((IdeCodeModel) item.ContainingProject.CodeModel).Compilation.GetSemanticModel(tree); }
		}

		public List<IdeCodeElement> Elements
		{
			get
			{
				if (elements == null)
				{
					elements = new List<IdeCodeElement>();
					foreach (MemberDeclarationSyntax member in ((CompilationUnitSyntax) tree.GetRoot()).Members)
						IdeCodeElement.Add(elements, this, member, this);
				}
				return elements;
			}
		}

		public CodeElements CodeElements { get { return new IdeCodeElements(Elements); } }

		/// <summary>The innermost element of the kind that holds the point; none is a COMException, as in Visual Studio.</summary>
		public CodeElement CodeElementFromPoint(TextPoint Point, vsCMElement Scope)
		{
			int offset = ((IdeTextPoint) Point).AbsoluteCharOffset;
			IdeCodeElement found = null;
			List<IdeCodeElement> level = Elements;
			while (level != null)
			{
				IdeCodeElement holder = level.FirstOrDefault(e => e.Node.Span.Start <= offset && offset <= e.Node.Span.End);
				if (holder == null) break;
				if (holder.Kind == Scope) found = holder;
				level = holder.Children;
			}
			if (found == null) throw new COMException("No element of kind " + Scope + " at this point", unchecked((int) 0x80004005));
			return found;
		}
	}

	public class IdeCodeElements : CodeElements
	{
		private readonly List<IdeCodeElement> elements;

		public IdeCodeElements(List<IdeCodeElement> elements)
		{
			this.elements = elements;
		}

		public int Count { get { return elements.Count; } }

		public CodeElement Item(object index)
		{
			if (index is int && (int) index >= 1 && (int) index <= elements.Count) return elements[(int) index - 1];
			foreach (IdeCodeElement element in elements)
				if (element.Name == index as string) return element;
			throw new ArgumentException("No code element " + index);
		}

		public IEnumerator GetEnumerator()
		{
			return elements.GetEnumerator();
		}
	}

	/// <summary>A declaration in a C# file (or a namespace merged over a project's files, which has no node).</summary>
	public abstract class IdeCodeElement : CodeElement
	{
		protected readonly IdeFileCodeModel file;
		protected readonly SyntaxNode node;
		private readonly object parent;
		private readonly List<IdeCodeElement> children = new List<IdeCodeElement>();

		protected IdeCodeElement(IdeFileCodeModel file, SyntaxNode node, object parent)
		{
			this.file = file;
			this.node = node;
			this.parent = parent;
		}

		/// <summary>Adds the element of a member declaration (and those of its members) to a list.</summary>
		internal static void Add(List<IdeCodeElement> list, IdeFileCodeModel file, MemberDeclarationSyntax member, object parent)
		{
			IdeCodeElement element = null;
			// Only namespaces, types, methods, properties, indexers and fields become elements
			// here; event declarations and enum members get none, while Visual Studio's code model
			// lists events and an enum's members too.
			if (member is NamespaceDeclarationSyntax) element = new IdeCodeNamespace(file, member, ((NamespaceDeclarationSyntax) member).Name.ToString(), (parent is IdeCodeNamespace ? ((IdeCodeNamespace) parent).FullName + "." : "") + ((NamespaceDeclarationSyntax) member).Name, null);
			else if (member is ClassDeclarationSyntax) element = new IdeCodeClass(file, member, parent, vsCMElement.vsCMElementClass);
			else if (member is StructDeclarationSyntax) element = new IdeCodeClass(file, member, parent, vsCMElement.vsCMElementStruct);
			else if (member is InterfaceDeclarationSyntax) element = new IdeCodeInterface(file, member, parent);
			else if (member is EnumDeclarationSyntax) element = new IdeCodeType(file, member, parent, vsCMElement.vsCMElementEnum);
			else if (member is DelegateDeclarationSyntax) element = new IdeCodeType(file, member, parent, vsCMElement.vsCMElementDelegate);
			else if (member is BaseMethodDeclarationSyntax) element = new IdeCodeFunction(file, member, parent);
			else if (member is BasePropertyDeclarationSyntax && !(member is EventDeclarationSyntax)) element = new IdeCodeProperty(file, member, parent);
			else if (member is FieldDeclarationSyntax)
			{
				foreach (VariableDeclaratorSyntax variable in ((FieldDeclarationSyntax) member).Declaration.Variables)
					list.Add(new IdeCodeVariable(file, variable, parent));
				return;
			}
			if (element == null) return;
			list.Add(element);
			IEnumerable<MemberDeclarationSyntax> members = member is NamespaceDeclarationSyntax ? ((NamespaceDeclarationSyntax) member).Members : member is TypeDeclarationSyntax ? ((TypeDeclarationSyntax) member).Members : Enumerable.Empty<MemberDeclarationSyntax>();
			foreach (MemberDeclarationSyntax child in members) Add(element.children, file, child, element);
		}

		public SyntaxNode Node { get { return node; } }
		public List<IdeCodeElement> Children { get { return children; } }
		public abstract vsCMElement Kind { get; }
		public abstract string Name { get; }
		public virtual string FullName { get { return ((IdeCodeElement) parent).FullName + "." + Name; } }
		public object Parent { get { return parent; } }
		public virtual DTE DTE { get { return ((IdeProject) file.ProjectItem.ContainingProject).Ide; } }
		public string Language { get { return IdeCodeModel.CSharpLanguage; } }
		public ProjectItem ProjectItem { get { return file.ProjectItem; } }
		public bool IsCodeType { get { return this is IdeCodeType; } }
		public vsCMInfoLocation InfoLocation { get { return vsCMInfoLocation.vsCMInfoLocationProject; } }
		public TextPoint StartPoint { get { return new IdeTextPoint(file.Text, node.SpanStart); } }
		public TextPoint EndPoint { get { return new IdeTextPoint(file.Text, node.Span.End); } }
		public CodeElements Members { get { return new IdeCodeElements(children); } }

		/// <summary>Navigate: the element's name.</summary>
		public TextPoint GetStartPoint(vsCMPart Part)
		{
			// The Part argument is ignored, so every part gives the name's start here, while
			// Visual Studio returns a different point for parts such as the header or the body.
			SyntaxToken name = node.ChildTokens().FirstOrDefault(t => t.IsKind(SyntaxKind.IdentifierToken) || t.IsKind(SyntaxKind.ThisKeyword));
			return new IdeTextPoint(file.Text, name.RawKind != 0 ? name.SpanStart : node.SpanStart);
		}

		protected ISymbol Symbol { get { return file.SemanticModel.GetDeclaredSymbol(node); } }

		internal static readonly SymbolDisplayFormat FullNameFormat = new SymbolDisplayFormat(typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypesAndNamespaces, genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters);
	}

	public class IdeCodeNamespace : IdeCodeElement, CodeNamespace
	{
		private readonly string name;
		private readonly string fullName;
		private readonly DTE dte;

		/// <param name="name">A namespace declaration's name ("A.B"), or one part of a merged one.</param>
		public IdeCodeNamespace(IdeFileCodeModel file, SyntaxNode node, string name, string fullName, DTE dte) : base(file, node, null)
		{
			this.name = name;
			this.fullName = fullName;
			this.dte = dte;
		}

		public override vsCMElement Kind { get { return vsCMElement.vsCMElementNamespace; } }
		public override string Name { get { return name; } }
		public override string FullName { get { return fullName; } }
		public override DTE DTE { get { return dte ?? base.DTE; } }
	}

	/// <summary>Enums and delegates; the base of classes, structs and interfaces.</summary>
	public class IdeCodeType : IdeCodeElement, CodeType
	{
		private readonly vsCMElement kind;

		public IdeCodeType(IdeFileCodeModel file, SyntaxNode node, object parent, vsCMElement kind) : base(file, node, parent)
		{
			this.kind = kind;
		}

		public override vsCMElement Kind { get { return kind; } }
		public override string Name { get { return node.ChildTokens().First(t => t.IsKind(SyntaxKind.IdentifierToken)).ValueText; } }
		public override string FullName { get { return Symbol.ToDisplayString(FullNameFormat); } }
		/// <summary>
		/// Always empty here, while Visual Studio lists a type's base types.
		/// </summary>
		public CodeElements Bases { get { return new IdeCodeElements(new List<IdeCodeElement>()); } }
	}

	public class IdeCodeClass : IdeCodeType, CodeClass
	{
		public IdeCodeClass(IdeFileCodeModel file, SyntaxNode node, object parent, vsCMElement kind) : base(file, node, parent, kind)
		{
		}

		/// <summary>The interfaces it names that are declared in the project.</summary>
		public CodeElements ImplementedInterfaces
		{
			get
			{
				List<IdeCodeElement> found = new List<IdeCodeElement>();
				foreach (INamedTypeSymbol type in ((INamedTypeSymbol) Symbol).Interfaces)
					foreach (SyntaxReference reference in type.DeclaringSyntaxReferences)
						foreach (IdeProjectItem item in new[] { ProjectItem }.Concat(allItems()).OfType<IdeProjectItem>())
						{
							IdeFileCodeModel model = item.FileCodeModel as IdeFileCodeModel;
							if (model == null || model.Tree != reference.SyntaxTree) continue;
							IdeCodeElement element = find(model.Elements, reference.GetSyntax());
							if (element != null && !found.Contains(element)) found.Add(element);
						}
				return new IdeCodeElements(found);
			}
		}

		private IEnumerable<ProjectItem> allItems()
		{
			Stack<ProjectItems> stack = new Stack<ProjectItems>();
			stack.Push(ProjectItem.ContainingProject.ProjectItems);
			while (stack.Count > 0)
				foreach (ProjectItem item in stack.Pop())
				{
					yield return item;
					stack.Push(item.ProjectItems);
				}
		}

		private static IdeCodeElement find(List<IdeCodeElement> elements, SyntaxNode node)
		{
			foreach (IdeCodeElement element in elements)
			{
				if (element.Node == node) return element;
				IdeCodeElement inner = find(element.Children, node);
				if (inner != null) return inner;
			}
			return null;
		}
	}

	public class IdeCodeInterface : IdeCodeType, CodeInterface
	{
		public IdeCodeInterface(IdeFileCodeModel file, SyntaxNode node, object parent) : base(file, node, parent, vsCMElement.vsCMElementInterface)
		{
		}
	}

	public class IdeCodeFunction : IdeCodeElement, CodeFunction
	{
		public IdeCodeFunction(IdeFileCodeModel file, SyntaxNode node, object parent) : base(file, node, parent)
		{
		}

		public override vsCMElement Kind { get { return vsCMElement.vsCMElementFunction; } }

		/// <summary>The method's name (with the interface of an explicit implementation, "IFoo.M"; a conversion operator's "implicit operator int"); a constructor's is its class's.</summary>
		public override string Name
		{
			get
			{
				MethodDeclarationSyntax method = node as MethodDeclarationSyntax;
				if (method != null) return (method.ExplicitInterfaceSpecifier != null ? method.ExplicitInterfaceSpecifier.Name + "." : "") + method.Identifier.ValueText;
				if (node is OperatorDeclarationSyntax) return "operator " + ((OperatorDeclarationSyntax) node).OperatorToken.Text;
				if (node is ConversionOperatorDeclarationSyntax) return ((ConversionOperatorDeclarationSyntax) node).ImplicitOrExplicitKeyword.Text + " operator " + ((ConversionOperatorDeclarationSyntax) node).Type;
				return ((IdeCodeElement) Parent).Name;
			}
		}

		/// <summary>The parent's full name and the name, with a generic method's type parameters ("Ns.C.M&lt;T&gt;").</summary>
		public override string FullName
		{
			get
			{
				MethodDeclarationSyntax method = node as MethodDeclarationSyntax;
				string typeParameters = method != null && method.TypeParameterList != null ? "<" + string.Join(",", method.TypeParameterList.Parameters.Select(p => p.Identifier.ValueText)) + ">" : "";
				return base.FullName + typeParameters;
			}
		}

		public vsCMFunction FunctionKind
		{
			get
			{
				if (node is ConstructorDeclarationSyntax) return vsCMFunction.vsCMFunctionConstructor;
				if (node is DestructorDeclarationSyntax) return vsCMFunction.vsCMFunctionDestructor;
				if (node is OperatorDeclarationSyntax || node is ConversionOperatorDeclarationSyntax) return vsCMFunction.vsCMFunctionOperator;
				return vsCMFunction.vsCMFunctionOther;
			}
		}

		public bool IsShared { get { return ((BaseMethodDeclarationSyntax) node).Modifiers.Any(SyntaxKind.StaticKeyword); } }
		public CodeTypeRef Type { get { return new IdeCodeTypeRef(((IMethodSymbol) Symbol).ReturnType); } }

		public CodeElements Parameters
		{
			get
			{
				List<IdeCodeElement> parameters = new List<IdeCodeElement>();
				foreach (ParameterSyntax parameter in ((BaseMethodDeclarationSyntax) node).ParameterList.Parameters)
					parameters.Add(new IdeCodeParameter(file, parameter, this));
				return new IdeCodeElements(parameters);
			}
		}
	}

	public class IdeCodeProperty : IdeCodeElement, CodeProperty
	{
		public IdeCodeProperty(IdeFileCodeModel file, SyntaxNode node, object parent) : base(file, node, parent)
		{
		}

		public override vsCMElement Kind { get { return vsCMElement.vsCMElementProperty; } }
		public override string Name { get { return node is IndexerDeclarationSyntax ? "this" : ((PropertyDeclarationSyntax) node).Identifier.ValueText; } }
		CodeClass CodeProperty.Parent { get { return Parent as CodeClass; } }
		/// <summary>
		/// Always null here, even when the property has accessors, while Visual Studio returns the
		/// accessor as a function.
		/// </summary>
		public CodeFunction Getter { get { return null; } }
		public CodeFunction Setter { get { return null; } }
	}

	public class IdeCodeVariable : IdeCodeElement, CodeVariable
	{
		public IdeCodeVariable(IdeFileCodeModel file, SyntaxNode node, object parent) : base(file, node, parent)
		{
		}

		public override vsCMElement Kind { get { return vsCMElement.vsCMElementVariable; } }
		public override string Name { get { return ((VariableDeclaratorSyntax) node).Identifier.ValueText; } }
	}

	public class IdeCodeParameter : IdeCodeElement, CodeParameter
	{
		public IdeCodeParameter(IdeFileCodeModel file, SyntaxNode node, object parent) : base(file, node, parent)
		{
		}

		/// <summary>
		/// Parameters report the variable kind here, while Visual Studio gives them the parameter
		/// kind.
		/// </summary>
		public override vsCMElement Kind { get { return vsCMElement.vsCMElementVariable; } }
		public override string Name { get { return ((ParameterSyntax) node).Identifier.ValueText; } }
		public CodeTypeRef Type { get { return new IdeCodeTypeRef(((IParameterSymbol) Symbol).Type); } }
	}

	public class IdeCodeTypeRef : CodeTypeRef
	{
		private readonly ITypeSymbol type;

		public IdeCodeTypeRef(ITypeSymbol type)
		{
			this.type = type;
		}

		public string AsFullName { get { return type.ToDisplayString(IdeCodeElement.FullNameFormat); } }
		public string AsString { get { return type.ToDisplayString(); } }
		public int Rank { get { return type is IArrayTypeSymbol ? ((IArrayTypeSymbol) type).Rank : 0; } }

		public vsCMTypeRef TypeKind
		{
			// Only arrays and pointers get their own kind here; every other type, such as int or
			// string or a class, is Other, while Visual Studio reports kinds such as String, Int
			// and CodeType.
			get { return type is IArrayTypeSymbol ? vsCMTypeRef.vsCMTypeRefArray : type is IPointerTypeSymbol ? vsCMTypeRef.vsCMTypeRefPointer : vsCMTypeRef.vsCMTypeRefOther; }
		}

		public CodeTypeRef ElementType
		{
			get
			{
				if (type is IArrayTypeSymbol) return new IdeCodeTypeRef(((IArrayTypeSymbol) type).ElementType);
				if (type is IPointerTypeSymbol) return new IdeCodeTypeRef(((IPointerTypeSymbol) type).PointedAtType);
				return null;
			}
		}
	}
}
