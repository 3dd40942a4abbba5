/*
 * Converts between Reflector code-model declarations and XML documentation key strings, and
 * resolves such keys back to declarations. A key is held as separate parts: kind prefix,
 * resolution scope (a namespace or a chain of enclosing types), type name with a backtick arity,
 * member name and parameter list. The object constructor fills these parts through
 * SetTypeDeclaration, GetMethodName and GetParameterDeclarationList, and the string constructor
 * splits key text into the same parts. Identifier rebuilds the key text and Text gives a short
 * display name. Resolve finds the type through ResolveType in each loaded module, then compares
 * members using the same formatting helpers that build keys, so both directions must stay in step.
 */
using Reflector.CodeModel;
using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;

namespace Reflector.Application.UserInterface
{
    /// <summary>
    /// The class represents an XML documentation key.
    /// </summary>
    /// <remarks>
    /// <para>Documentation keys are used to locate and resolve code entities in XML documentation files:</para>
    /// <para>N:namespace</para>
    /// <para>T:namespace.type</para>
    /// <para>F:namespace.type.field</para>
    /// <para>E:namespace.type.event</para>
    /// <para>P:namespace.type.property(parameter-list)</para>
    /// <para>M:namespace.type.method(parameter-list~return-type)</para>
    /// <para>The <b>~return-type</b> component is specific to conversion operators.</para>
    /// <para>The <b>parameter-list</b> component is a comma separated list of parameter types.</para>
    /// </remarks>
    internal class DocumentationKey
    {
        // [] = optional
        // ! = required
        #region prefix "^<member_kind>:"
        private string identifier = String.Empty; // "<member_kind>:{<resolution_scope>.}<declaring_type><member_name><parameter_list>"
        /// <summary>
        /// Holds the two-character prefix including the colon; when the object constructor matches
        /// nothing it stays null, and Text and Identifier then return identifier.
        /// </summary>
        private string kind = null; // "N:,T:,F:,E:,P:,M:"
        #endregion
        #region optional[<member_kind>, suffix "<parameter_list>"]
        /// <summary>
        /// A namespace or, for a nested type, the namespace followed by each enclosing type name
        /// with its backtick arity, e.g. N.Outer`1; ResolveType depends on exactly this form.
        /// </summary>
        private string resolutionScope = null; // "[<resolution_scope>]"
        private string type = null; // "<declaring_type>"
        private string member = null; // "<member_name>"
        /// <summary>
        /// Keeps the parentheses and any ~return_type suffix; the string constructor stores '&amp;'
        /// here where the key text has '@'.
        /// </summary>
        private string parameters = null; // "[(parameter_list)[~return_type]]"
        #endregion
        #region default type

        private DocumentationKey()
        {
        }

        #endregion
        #region object to documentation key

        public DocumentationKey(object target)
        {
            // Remains as the text that Text and Identifier fall back to when target is none of the
            // five declaration kinds.
            identifier = "invalid";
            // type
            ITypeDeclaration typeDeclaration = target as ITypeDeclaration;
            if (typeDeclaration != null)
            {
                kind = "T:";
                // A nested type's scope includes its enclosing types, which GetResolutionScope
                // finds through the owner chain.
                this.SetTypeDeclaration(typeDeclaration);
            }
            // field
            IFieldDeclaration fieldDeclaration = target as IFieldDeclaration;
            if (fieldDeclaration != null)
            {
                kind = "F:";
                // The declaring type is resolved to its declaration before naming, so scope and
                // arity come from that declaration.
                this.SetTypeDeclaration((fieldDeclaration.DeclaringType as ITypeReference).Resolve());
                this.member = fieldDeclaration.Name;
            }
            // method
            IMethodDeclaration methodDeclaration = target as IMethodDeclaration;
            if (methodDeclaration != null)
            {
                kind = "M:";
                this.SetTypeDeclaration((methodDeclaration.DeclaringType as ITypeReference).Resolve());
                this.member = this.GetMethodName(methodDeclaration);
                // e.g. a method Foo<T>(int) gives member Foo``1 and parameters (System.Int32).
                this.parameters = this.GetParameterDeclarationList(methodDeclaration.Parameters, methodDeclaration.CallingConvention,
                                                                   methodDeclaration.ReturnType, methodDeclaration.Name);
            }
            // property
            IPropertyDeclaration propertyDeclaration = target as IPropertyDeclaration;
            if (propertyDeclaration != null)
            {
                kind = "P:";
                this.SetTypeDeclaration((propertyDeclaration.DeclaringType as ITypeReference).Resolve());
                this.member = propertyDeclaration.Name;
                // Property keys carry only indexer parameters: Default convention and no return
                // type mean no trailing comma and no ~ suffix, and a plain property gets an empty
                // list.
                this.parameters = this.GetParameterDeclarationList(propertyDeclaration.Parameters,
                                                                   MethodCallingConvention.Default, null, null);
            }
            // event
            IEventDeclaration eventDeclaration = target as IEventDeclaration;
            if (eventDeclaration != null)
            {
                kind = "E:";
                this.SetTypeDeclaration((eventDeclaration.DeclaringType as ITypeReference).Resolve());
                this.member = eventDeclaration.Name;
            }
        }

        #endregion
        #region string to documentation key

        /// <summary>
        /// Splits in a fixed order: prefix, then parameter list, then member, then type and scope,
        /// so dots inside the parameter list never reach the later LastIndexOf splits. e.g.
        /// M:N.List`1.Add(`0) gives kind M:, parameters (`0), member Add, type List`1 and scope N.
        /// Text without a prefix is read as a type key.
        /// </summary>
        public DocumentationKey(string identifier)
        {
            string text = identifier;
            this.resolutionScope = string.Empty;
            this.type = string.Empty;
            this.member = string.Empty;
            this.parameters = string.Empty;
            this.kind = "T:";
            // member kind prefix
            if ((text.Length >= 2) && (text[1] == ':'))
            {
                this.kind = text.Substring(0, 2);
                text = text.Substring(2);
            }
            // parameter list
            if (this.kind != "T:")
            {
                // Type keys are not searched for '(', so one stays part of the type text.
                int parameterIndex = text.IndexOf('(');
                if (parameterIndex != -1)
                {
                    // '@' in key text marks a by-reference parameter; it is stored as '&' so it
                    // compares equal to GetType output.
                    this.parameters = text.Substring(parameterIndex).Replace('@', '&');
                    text = text.Substring(0, parameterIndex);
                }
            }
            if (this.kind == "N:")
            {
                // A namespace key keeps everything after the prefix as the scope and leaves type
                // and member empty.
                this.resolutionScope = text;
            }
            else
            {
                // member name
                if (this.kind != "T:")
                {
                    int memberIndex = text.LastIndexOf('.');
                    // Without a dot the whole text is the member, and type and scope stay empty.
                    if (memberIndex != -1)
                    {
                        this.member = text.Substring(memberIndex + 1);
                        text = text.Substring(0, memberIndex);
                    }
                    else
                    {
                        this.member = text;
                        text = string.Empty;
                    }
                    // '#' stands for '.' in member names, e.g. #ctor becomes .ctor; Identifier
                    // reverses this.
                    this.member = this.member.Replace('#', '.');
                }
                // type name and resolution scope
                if ((text != null) && (text.Length > 0))
                {
                    // The last segment becomes the type and the rest the scope, even when the rest
                    // names an enclosing type; ResolveType copes by trying scope segments as types
                    // first.
                    int typeIndex = text.LastIndexOf('.');
                    if (typeIndex != -1)
                    {
                        this.type = text.Substring(typeIndex + 1);
                        this.resolutionScope = text.Substring(0, typeIndex);
                    }
                    else
                    {
                        this.type = text;
                        this.resolutionScope = string.Empty;
                    }
                }
            }
            this.identifier = identifier;
        }

        #endregion

        #region set type members

        private void SetTypeDeclaration(ITypeReference value)
        {
            // GetResolutionScope walks the owner chain and GetTypeName adds the backtick arity
            // suffix.
            this.resolutionScope = GetResolutionScope(value);
            this.type = GetTypeName(value);
        }

        #endregion
        #region create method name

        private string GetMethodName(IMethodDeclaration methodDeclaration)
        {
            // Method arity uses a double backtick, e.g. Select with two type parameters gives
            // Select``2, which GetMethodDescription later shows as Select<,>.
            if (methodDeclaration.GenericArguments.Count != 0)
            {
                return methodDeclaration.Name + "``" +
                       methodDeclaration.GenericArguments.Count.ToString(CultureInfo.InvariantCulture);
            }
            else
                return methodDeclaration.Name;
        }

        #endregion
        #region parameter declaration list

        private string GetParameterDeclarationList(IParameterDeclarationCollection parameters,
                                                   MethodCallingConvention callingConvention,
                                                   IMethodReturnType methodReturnType, string methodName)
        {
            // No parameters gives an empty string, not (), and then no conversion suffix either.
            // e.g. an op_Implicit from int to N.T gives (System.Int32)~N.T, and a varargs method
            // taking an int gives (System.Int32,).
            if (parameters.Count > 0)
            {
                using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
                {
                    writer.Write("(");
                    for (int index = 0; index < parameters.Count; index++)
                    {
                        // Types are joined by commas with no spaces, the exact form Resolve
                        // compares against.
                        if (index != 0)
                        {
                            writer.Write(",");
                        }
                        IType declaration = parameters[index].ParameterType;
                        writer.Write(this.GetType(declaration));
                    }
                    if (callingConvention == MethodCallingConvention.VariableArguments)
                    {
                        writer.Write(",");
                    }
                    writer.Write(")");
                    // conversion operator return type
                    if ((methodReturnType != null) && (methodName != null) && (methodName.Length > 0))
                    {
                        // Only op_Explicit and op_Implicit get the ~ return type; for other
                        // methods the return type never appears in the key.
                        if ((methodName == "op_Explicit") || (methodName == "op_Implicit"))
                        {
                            writer.Write("~");
                            writer.Write(this.GetType(methodReturnType.Type));
                        }
                    }
                    return writer.ToString();
                }
            }
            else
                return string.Empty;
        }

        #endregion

        #region keys

        public string Text
        {
            get
            {
                // Short display name: types and methods show their generic arity as angle
                // brackets, other members show their bare name, and namespaces show the full
                // scope.
                switch (kind)
                {
                    case "N:" :
                        return this.resolutionScope;
                    case "T:" :
                        return this.GetTypeDescription();
                    case "M:" :
                        return this.GetMethodDescription();
                    case "P:" :
                    case "E:" :
                    case "F:" :
                        return this.member;
                    default:
                        return this.identifier;
                }
            }
        }

        public string Identifier
        {
            get
            {
                // Rebuilds the key text from the parts, turning '.' in member names back to '#'
                // and '&' in parameters back to '@', e.g. constructor .ctor of N.T taking an int
                // gives M:N.T.#ctor(System.Int32).
                if (this.kind == "N:")
                {
                    return this.kind + this.resolutionScope;
                }
                else
                {
                    // The dot after the scope is added only for a non-empty scope, so a type in
                    // the global namespace gives T:Name.
                    string scope = (this.resolutionScope != null) && (this.resolutionScope.Length > 0) ? this.resolutionScope + "." : string.Empty;
                    switch (this.kind)
                    {
                        case "T:" :
                            return this.kind + scope + this.type;
                        case "E:" :
                        case "F:" :
                            return this.kind + scope + this.type + "." + this.member.Replace('.', '#');
                        case "M:" :
                        case "P:" :
                            return this.kind + scope + this.type + "." + this.member.Replace('.', '#') +
                                   this.parameters.Replace('&', '@');
                        default:
                            return this.identifier;
                    }
                }
            }
        }

        #endregion

        #region resolve

        public object Resolve(IAssemblyManager assemblyManager)
        {
            // Returns the first match in assembly and module enumeration order, or null. Each
            // candidate member's name and parameter list is rebuilt with the same helpers that
            // build keys, so a key matches only if its parameters are in exactly that form. When
            // the type is found in a module but the member is not, continue moves on to the next
            // module, because a continue inside the switch applies to the enclosing foreach.
            if (assemblyManager == null)
            {
                throw new ArgumentNullException("assemblyManager");
            }
            // A namespace key has no declaration to return, so it is refused before any search.
            if (this.kind == "N:")
            {
                throw new InvalidOperationException("Namespace XML documentation keys cannot be resolved.");
            }
            foreach (IAssembly assembly in assemblyManager.Assemblies)
            {
                foreach (IModule module in assembly.Modules)
                {
                    // type
                    ITypeDeclaration typeDeclaration = ResolveType(module, this.resolutionScope, this.type);
                    if (typeDeclaration != null)
                    {
                        // member name and parameter list
                        string methodNameParameterList = this.member + this.parameters;
                        switch (this.kind)
                        {
                                // type
                            case "T:":
                                return typeDeclaration;
                                // field
                            case "F:":
                                foreach (IFieldDeclaration fieldDeclaration in typeDeclaration.Fields)
                                {
                                    if (this.member == fieldDeclaration.Name)
                                    {
                                        return fieldDeclaration;
                                    }
                                }
                                continue;
                                // method
                            case "M:":
                                foreach (IMethodDeclaration methodDeclaration in typeDeclaration.Methods)
                                {
                                    if (methodNameParameterList ==
                                        this.GetMethodName(methodDeclaration) +
                                        this.GetParameterDeclarationList(methodDeclaration.Parameters,
                                                                         methodDeclaration.CallingConvention,
                                                                         methodDeclaration.ReturnType,
                                                                         methodDeclaration.Name))
                                    {
                                        return methodDeclaration;
                                    }
                                }
                                continue;
                                // property
                            case "P:":
                                foreach (IPropertyDeclaration propertyDeclaration in typeDeclaration.Properties)
                                {
                                    if (methodNameParameterList ==
                                        propertyDeclaration.Name +
                                        this.GetParameterDeclarationList(propertyDeclaration.Parameters,
                                                                         MethodCallingConvention.Default, null, null))
                                    {
                                        return propertyDeclaration;
                                    }
                                }
                                continue;
                                // event
                            case "E:":
                                foreach (IEventDeclaration eventDeclaration in typeDeclaration.Events)
                                {
                                    if (this.member == eventDeclaration.Name)
                                    {
                                        return eventDeclaration;
                                    }
                                }
                                continue;
                        }
                    }
                }
            }
            return null;
        }

        #endregion

        #region get

        #region type description and name

        // [`<arity>] where <arity> = number of generic parameters
        // [``<arity>] where <arity> = number of generic parameters
        private string GetTypeDescription()
        {
            // The text after the backtick must be a whole number for int.Parse; arity n prints n-1
            // commas, e.g. List`1 shows List<> and Dictionary`2 shows Dictionary<,>.
            int index = this.type.IndexOf ('`');
            if (index != -1)
            {
                int arity = int.Parse(this.type.Substring(index + 1), CultureInfo.InvariantCulture);
                using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
                {
                    writer.Write(this.type.Substring(0, index));
                    writer.Write("<");
                    for (int i = 0; i < arity - 1; i++)
                    {
                        writer.Write(",");
                    }
                    writer.Write(">");
                    return writer.ToString();
                }
            }
            else
                return this.type;
        }

        private string GetMethodDescription()
        {
            // Works like GetTypeDescription but reads the double-backtick method arity, taking the
            // first `` found.
            int index = this.member.IndexOf("``");
            if (index != -1)
            {
                int arity = int.Parse(this.member.Substring(index + 2), CultureInfo.InvariantCulture);
                using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
                {
                    writer.Write(this.member.Substring(0, index));
                    writer.Write("<");
                    for (int i = 0; i < arity - 1; i++)
                    {
                        writer.Write(",");
                    }
                    writer.Write(">");
                    return writer.ToString();
                }
            }
            else
                return this.member;
        }

        #endregion
        #region resolve type

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "Reached maximum analysis effort without analyzing the whole method.")]
        private string GetType(IType type)
        {
            // Writes a type in documentation-key form, with the namespace-qualified name and
            // generic arguments in braces, e.g. a List of int becomes
            // System.Collections.Generic.List{System.Int32}.
            ITypeReference typeReference = type as ITypeReference;
            if (typeReference != null)
            {
                string name = typeReference.Name;
                if (typeReference.GenericArguments.Count != 0)
                {
                    name += "{";
                    // Arguments recurse through GetType, so nested generic arguments give nested
                    // braces, e.g. List{System.Collections.Generic.List{System.Int32}}.
                    for (int i = 0; i < typeReference.GenericArguments.Count; i++)
                    {
                        if (i != 0)
                        {
                            name += ",";
                        }
                        name += this.GetType(typeReference.GenericArguments[i]);
                    }
                    name += "}";
                }
                // For a nested type this scope includes the enclosing type names with their
                // backtick arity.
                string scope = GetResolutionScope(typeReference);
                if (scope.Length > 0)
                {
                    return scope + "." + name;
                }
                else
                    return name;
            }
            else
            {
                IArrayType arrayType = type as IArrayType;
                if (arrayType != null)
                {
                    // Each dimension prints lower:upper, leaving out any bound equal to -1 and the
                    // colon when both are -1, e.g. two unbounded dimensions give [,] and bounds 0
                    // and 5 give [0:5].
                    using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
                    {
                        writer.Write(this.GetType(arrayType.ElementType));
                        writer.Write("[");
                        IArrayDimensionCollection dimensions = arrayType.Dimensions;
                        for (int i = 0; i < dimensions.Count; i++)
                        {
                            if (i != 0)
                            {
                                writer.Write(",");
                            }
                            int lowerBound = dimensions[i].LowerBound;
                            int upperBound = dimensions[i].UpperBound;
                            if (lowerBound != -1)
                            {
                                writer.Write(lowerBound.ToString(CultureInfo.InvariantCulture));
                            }
                            if ((lowerBound != -1) || (upperBound != -1))
                            {
                                writer.Write(":");
                            }
                            if (upperBound != -1)
                            {
                                writer.Write(upperBound.ToString(CultureInfo.InvariantCulture));
                            }
                        }
                        writer.Write("]");
                        return writer.ToString();
                    }
                }
                else
                {
                    IReferenceType referenceType = type as IReferenceType;
                    if (referenceType != null)
                    {
                        // A by-reference type adds & and a pointer adds *; the optional and
                        // required modifiers below are dropped, keeping only their element type.
                        return this.GetType(referenceType.ElementType) + "&";
                    }
                    else
                    {
                        IPointerType pointerType = type as IPointerType;
                        if (pointerType != null)
                        {
                            return this.GetType(pointerType.ElementType) + "*";
                        }
                        else
                        {
                            // C++
                            IOptionalModifier optionalModifierType = type as IOptionalModifier;
                            if (optionalModifierType != null)
                            {
                                return this.GetType(optionalModifierType.ElementType);
                            }
                            else
                            {
                                // C++
                                IRequiredModifier requiredModifierType = type as IRequiredModifier;
                                if (requiredModifierType != null)
                                {
                                    return this.GetType(requiredModifierType.ElementType);
                                }
                                else
                                {
                                    // generic parameter
                                    IGenericParameter genericParameter = type as IGenericParameter;
                                    if (genericParameter != null)
                                    {
                                        return genericParameter.Name;
                                    }
                                    else
                                    {
                                        // generic argument
                                        IGenericArgument genericArgument = type as IGenericArgument;
                                        if (genericArgument != null)
                                        {
                                            // A generic argument becomes its position, with one
                                            // backtick when owned by a type and two when owned by
                                            // a method, e.g. a method's first type parameter gives
                                            // ``0; any type matched by no case gives ?.
                                            ITypeReference ownerDeclaration = genericArgument.Owner as ITypeReference;
                                            if (ownerDeclaration != null)
                                            {
                                                return "`" +
                                                       genericArgument.Position.ToString(CultureInfo.
                                                                                             InvariantCulture);
                                            }
                                            IMethodReference methodReference = genericArgument.Owner as IMethodReference;
                                            if (methodReference != null)
                                            {
                                                return "``" +
                                                       genericArgument.Position.ToString(CultureInfo.
                                                                                             InvariantCulture);
                                            }
                                        }
                                        return "?";
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        #endregion
        #region type name and resolution scope

        // [<type_name>'`'<arity>] where <arity> is computed as following:
        // num_generic_arguments = type.GenericArguments.Count
        // num_outter_generic_arguments = type.Owner.GenericArguments.Count if type.Owner is ITypeReference else 0
        // arity = <num_generic_arguments> - <num_outter_generic_arguments>
        private static string GetTypeName(ITypeReference value)
        {
            // resolve arity
            int arity = value.GenericArguments.Count;
            // e.g. if Inner nested in Outer`1 reports two generic arguments, its arity is 2 - 1 =
            // 1, giving Inner`1; a non-generic type nested in a generic one gets arity 0 and its
            // bare name.
            ITypeReference typeReference = value.Owner as ITypeReference;
            if (typeReference != null)
            {
                arity -= typeReference.GenericArguments.Count;
            }
            if (arity != 0)
            {
                return value.Name + "`" + arity.ToString(CultureInfo.InvariantCulture);
            }
            else
                return value.Name;
        }

        // [<resolution_scope> '.'] <type_name> where resolution_scope can be <type_name> or <namespace>
        private static string GetResolutionScope(ITypeReference value)
        {
            // resolve resolution scope
            ITypeReference typeReference = value.Owner as ITypeReference;
            if (typeReference != null)
            {
                // Recurses through the owners, so each enclosing type adds its name and arity,
                // e.g. Inner in Outer`1 in namespace N gives scope N.Outer`1; a top-level type
                // returns its namespace.
                string scope = GetResolutionScope(typeReference);
                if (scope.Length > 0)
                {
                    scope += ".";
                }
                return scope + GetTypeName(typeReference);
            }
            else
                return value.Namespace;
        }

        #endregion
        #region type

        private static ITypeDeclaration ResolveType(IModule module, string resolutionScope, string name)
        {
            // All three arguments must be non-null; the string constructor sets scope and type to
            // empty strings, not null.
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            if (resolutionScope == null)
            {
                throw new ArgumentNullException("resolutionScope");
            }
            if (module == null)
            {
                throw new ArgumentNullException("module");
            }
            // arity
            int arity = 0;
            IEnumerable types = null;
            ITypeDeclaration declaringTypeDeclaration = null;
            // nested type
            int nestedTypeIndex = resolutionScope.LastIndexOf('.');
            if (resolutionScope.Length > 0)
            {
                string nestedScope = nestedTypeIndex != -1 ? resolutionScope.Substring(0, nestedTypeIndex) : string.Empty;
                string nestedType = resolutionScope.Substring(nestedTypeIndex + 1);
                declaringTypeDeclaration = ResolveType(module, nestedScope, nestedType);
                if (declaringTypeDeclaration != null)
                {
                    // resolve arity
                    arity += declaringTypeDeclaration.GenericArguments.Count;
                    types = declaringTypeDeclaration.NestedTypes;
                }
            }
            // top level types
            if (types == null)
            {
                types = module.Types;
            }
            // select type
            int arityIndex = name.IndexOf('`');
            if (arityIndex != -1)
            {
                // e.g. name Inner`1 under Outer`1 looks for Inner with 1 + 1 = 2 generic
                // arguments.
                arity += int.Parse(name.Substring(arityIndex + 1), CultureInfo.InvariantCulture);
                name = name.Substring(0, arityIndex);
            }
            foreach (ITypeDeclaration type in types)
            {
                if (name == type.Name)
                {
                    // Nested types are matched on name and arity only; top-level types must also
                    // be in exactly the scope namespace.
                    if ((declaringTypeDeclaration != null) || (resolutionScope == type.Namespace))
                    {
                        if (arity == type.GenericArguments.Count)
                        {
                            return type;
                        }
                    }
                }
            }
            return null;
        }

        #endregion

        #endregion
    }
}
