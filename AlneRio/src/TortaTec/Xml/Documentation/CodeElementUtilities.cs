/*
 * Maps Visual Studio code model elements to XML documentation IDs and back. Going forward,
 * GetNameForMember takes a one-letter type code from the element's kind and joins it to a dotted
 * name that getFullNameForMember builds by recursing through parents. Helpers turn generics,
 * operators, parameter types, ref/out markers and explicit interface implementations into ID text
 * along the way. Going back, FindCodeElement parses a cref and walks each project's code model by
 * the dotted type name. For properties and methods it rebuilds each candidate member's ID with
 * GetNameForMember and compares the strings, so both directions must stay in step.
 * Language-specific behaviour is chosen by comparing Language strings with the EnvDteLanguage
 * constants.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

using EnvDTE;

using TortaTec.EnvDte;

namespace TortaTec.Xml.Documentation
{
    public sealed class CodeElementUtilities
    {
        /// <summary>
        /// Private so that no instance can be created; every member is static.
        /// </summary>
        private CodeElementUtilities()
        {
        }

        /// <summary>
        /// Returns the code element from the given file at the given text point.
        /// Returns null if none found.
        /// </summary>
        public static CodeElement TryGetCodeElementAt(FileCodeModel fileCodeModel, TextPoint textPoint)
        {
            //Getting a CodeElement from a FileCodeModel does not work reliably for
            //Visual Basic projects.  So rather than just calling FileCodeModel.
            //CodeElementFromPoint(textPoint, vsCMElement.vsCMElementEvent) and
            //returning null if an expcetion is thrown or
            //CodeElement.Kind != vsCMElement.vsCMElementEvent, what we do here
            //is searches upto the enclosing element of each of the supported
            //kinds until we find an enclosing element that is of the desired kind.
            //Nasty but it gets the job done unlike the original code.

            vsCMElement[] kinds = new vsCMElement[]{
				vsCMElement.vsCMElementVariable,
				vsCMElement.vsCMElementDelegate,
				vsCMElement.vsCMElementProperty,
				vsCMElement.vsCMElementEvent,
				vsCMElement.vsCMElementEventsDeclaration,
				vsCMElement.vsCMElementFunction,
				vsCMElement.vsCMElementEnum,
				vsCMElement.vsCMElementInterface,
				vsCMElement.vsCMElementStruct,
				vsCMElement.vsCMElementClass,
				vsCMElement.vsCMElementNamespace,
			};

            // Kinds are tried in the array's order, so members come before the types and namespace
            // that enclose them. For a point inside a method, Function is asked before Class, so
            // the method is returned whenever the model reports it.
            foreach (vsCMElement element in kinds)
            {
                // A COMException for one kind is swallowed, so the loop moves on to the next kind
                // instead of failing the whole lookup.
                try
                {
                    CodeElement codeElement = GetCodeElementAt(fileCodeModel, textPoint, element);
                    // The kind test matters because CodeElementFromPoint may hand back an element
                    // of another kind; only an exact match is accepted.
                    if (codeElement != null && codeElement.Kind == element)
                        return codeElement;
                }
                catch (COMException)
                {
                }
            }

            // Reached when every kind either threw or gave back an element of a different kind.
            return null;
        }

        /// <summary>
        /// Returns a code element of an arbitrary kind at the given text point.  This
        /// method does not require the kind specified to be exactly the same as the
        /// kind of the element returned.  That is it will return any parent element with
        /// a kind that matches any bits of the kind.
        /// </summary>
        public static CodeElement GetCodeElementAt(FileCodeModel fileCodeModel, TextPoint textPoint, vsCMElement element)
        {
            // Exceptions from the code model propagate to the caller; TryGetCodeElementAt relies
            // on a COMException here to skip a kind.
            return fileCodeModel.CodeElementFromPoint(textPoint, element);
        }

        /// <summary>
        /// Gets a name suitable for referring to an code element in XML documentation. 
        /// E.g. the name 'M:Type.Method' refers to the method 'Method' in the type 'Type.
        /// </summary>
        public static string GetNameForMember(CodeElement codeElement)
        {
            if (codeElement == null)
                throw new ArgumentNullException("codeElement");

            string typeCode;
            // The dotted name is computed before the kind is inspected. An element that
            // getFullNameForMember cannot handle therefore throws ArgumentException from there,
            // before the switch's ApplicationException is reached.
            string docName = getFullNameForMember(codeElement);

            // The switch only picks the prefix. A method Run(string) in NS.Worker becomes
            // 'M:NS.Worker.Run(System.String)', and a field count in the same type becomes
            // 'F:NS.Worker.count'.
            switch (codeElement.Kind)
            {
                case vsCMElement.vsCMElementClass:
                case vsCMElement.vsCMElementStruct:
                case vsCMElement.vsCMElementInterface:
                    typeCode = "T";
                    break;
                case vsCMElement.vsCMElementDelegate:
                    typeCode = "T";
                    break;
                case vsCMElement.vsCMElementEnum:
                    typeCode = "T";
                    break;
                case vsCMElement.vsCMElementFunction:
                    typeCode = "M";
                    break;
                case vsCMElement.vsCMElementProperty:
                    typeCode = "P";
                    break;
                case vsCMElement.vsCMElementVariable:
                    typeCode = "F";
                    CodeVariable codeVariable = (CodeVariable)codeElement;
                    break;
                case vsCMElement.vsCMElementEvent:
                // Both event kinds share the 'E' prefix.
                case vsCMElement.vsCMElementEventsDeclaration:
                    typeCode = "E";
                    break;
                case vsCMElement.vsCMElementNamespace:
                    typeCode = "N";
                    break;
                // Include and using statements have no documentation ID, so each gets its own
                // message rather than the generic one in the default case.
                case vsCMElement.vsCMElementIncludeStmt:
                    throw new ApplicationException("ElementIncludeStmt doesn't have XML doc name");
                case vsCMElement.vsCMElementUsingStmt:
                    throw new ApplicationException("ElementUsingStmt doesn't have XML doc name");
                default:
                    throw new ApplicationException("Unknown CodeElement Kind '" + codeElement.Kind + "'");
            }

            return typeCode + ":" + docName;
        }

        /// <summary>
        /// Returns the function's name, rewritten for explicit interface implementations. A name
        /// holding a dot, such as 'IDisposable.Dispose', is looked up among the interfaces the
        /// parent class implements. It becomes the interface's documentation name with every dot
        /// replaced by '#', then '#', then the bare member name, e.g. 'System#IDisposable#Dispose'.
        /// </summary>
        private static string getFullFunctionName(CodeFunction codeFunction)
        {
            string name = codeFunction.Name;

            // Splitting at the last dot keeps a qualified prefix such as 'System.IDisposable'
            // whole as the interface part.
            int dotIndex = name.LastIndexOf('.');

            // Names without a dot are ordinary members and pass through unchanged.
            if (name.IndexOf('.') == -1)
                return name;

            // Only a CodeClass parent is searched; for any other parent, such as a struct, the
            // dotted name is returned as written.
            CodeClass parent = codeFunction.Parent as CodeClass;

            if (parent == null)
                return name;

            string interfaceBareName = name.Substring(0, dotIndex);
            string functionBareName = name.Substring(dotIndex + 1);

            // The visitor gathers the interfaces implemented by the class, by its base classes and
            // by those interfaces' base interfaces.
            CodeInterfacesVisitor visitor = new CodeInterfacesVisitor();
            visitor.VisitCodeClass(parent);

            foreach (CodeInterface codeInterface in visitor.CodeInterfaces)
            {
                // The written prefix may be the short or the fully qualified interface name, so
                // both are compared; the first match in visitor order wins.
                if (interfaceBareName != codeInterface.Name && interfaceBareName != codeInterface.FullName)
                    continue;

                // For C++ interfaces only the short interface name is used, with no namespace in
                // front.
                if (codeInterface.Language == EnvDteLanguage.CPlusPlus)
                    return codeInterface.Name + '#' + functionBareName;

                // The interface's own name goes through getFullNameForMember, so its namespace and
                // generic arity suffix are included before the dots become '#'.
                string interfaceFullName = getFullNameForMember((CodeElement)codeInterface).Replace('.', '#');
                return interfaceFullName + '#' + functionBareName;

            }

            // A dotted name that matches no reachable interface is raised as an error rather than
            // returned unchanged.
            throw new ApplicationException("Couldn't find interface '" + interfaceBareName + "' that implements '" + name + "'");
        }

        /// <summary>
        /// Applies the same rewriting as getFullFunctionName to property names. Here the parent is
        /// already typed as CodeClass, so no cast is needed.
        /// </summary>
        private static string getFullPropertyName(CodeProperty codeProperty)
        {
            string name = codeProperty.Name;

            int dotIndex = name.LastIndexOf('.');

            if (name.IndexOf('.') == -1)
                return name;

            CodeClass parent = codeProperty.Parent;

            if (parent == null)
                return name;

            string interfaceBareName = name.Substring(0, dotIndex);
            string propertyBareName = name.Substring(dotIndex + 1);

            CodeInterfacesVisitor visitor = new CodeInterfacesVisitor();
            visitor.VisitCodeClass(parent);

            foreach (CodeInterface codeInterface in visitor.CodeInterfaces)
            {
                if (interfaceBareName != codeInterface.Name && interfaceBareName != codeInterface.FullName)
                    continue;

                if (codeInterface.Language == EnvDteLanguage.CPlusPlus)
                    return codeInterface.Name + '#' + propertyBareName;

                string interfaceFullName = getFullNameForMember((CodeElement)codeInterface).Replace('.', '#');
                return interfaceFullName + '#' + propertyBareName;

            }

            throw new ApplicationException("Couldn't find interface '" + interfaceBareName + "' that implements '" + name + "'");
        }

        /// <summary>
        /// Builds a property's parameter list from one of its accessors; VB properties always get
        /// an empty list here.
        /// </summary>
        private static string getPropertyParameters(CodeProperty codeProperty)
        {
            if (codeProperty.Language == EnvDteLanguage.VB)
                return "";

            try
            {
                // The setter is consulted before the getter, and the first accessor that exists
                // supplies the list.
                CodeFunction setter = codeProperty.Setter;

                if (setter != null)
                    return getParameters(setter, null);

                CodeFunction getter = codeProperty.Getter;

                if (getter != null)
                    return getParameters(getter, null);
            }
            catch (Exception ex)
            {
                // Any failure while reading the accessors is traced and treated as no parameters,
                // so the property's name still resolves.
                Trace.WriteLine(ex);
            }

            return "";
        }

        /// <summary>
        /// Produces '(T1,T2,...)' from the function's parameters, or an empty string when there are
        /// none, so a parameterless method's ID has no parentheses at all. Each type is rendered by
        /// getFullName, and '@' marks ref and out parameters: (string s, ref int n) gives
        /// '(System.String,System.Int32@)'.
        /// </summary>
        private static string getParameters(CodeFunction codeFunction, GenericParameterAliases genericParameterAliases)
        {
            string parameters = "";

            for (int i = 0; i < codeFunction.Parameters.Count; i++)
            {
                // Item is called with i + 1 because code model collections are indexed from one.
                CodeParameter param = (CodeParameter)codeFunction.Parameters.Item(i + 1);

                // The opening parenthesis goes before the first parameter and commas before later
                // ones, which keeps the no-parameter case empty.
                if (parameters.Length == 0)
                    parameters += "(";
                else
                    parameters += ",";

                string typeFullName = getFullName(param.Type, param.Language, genericParameterAliases);

                parameters += typeFullName;

                if (isRefOrOut(param))
                    parameters += '@';
            }

            if (parameters.Length != 0)
                parameters += ")";

            return parameters;
        }

        /// <summary>
        /// When this returns true, getFunctionName appends '~' and the return type, since
        /// conversion operators are told apart only by what they return.
        /// </summary>
        private static bool isConversionOperatorSpecialName(string name)
        {
            switch (name)
            {
                case "op_Explicit":
                case "op_Implicit":
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Maps an operator function's source name to its special name, using its parameter count
        /// and the ending of its name.
        /// </summary>
        private static string getOperatorSpecialName(CodeFunction codeFunction)
        {
            // Any parameter count other than one or two falls through to the exception after the
            // switch.
            switch (codeFunction.Parameters.Count)
            {
                case 1: // unary
                    string name = codeFunction.Name;

                    // Endings are tested longest first: '--' must come before '-' and '++' before
                    // '+', or 'operator--' would become op_UnaryNegation.
                    if (name.EndsWith("--"))
                        return "op_Decrement";

                    if (name.EndsWith("++"))
                        return "op_Increment";

                    if (name.EndsWith("-"))
                        return "op_UnaryNegation";

                    if (name.EndsWith("+"))
                        return "op_UnaryPlus";

                    if (name.EndsWith("!"))
                        return "op_LogicalNot";

                    if (name.EndsWith("&"))
                        return "op_AddressOf";

                    if (name.EndsWith("~"))
                        return "op_OnesComplement";

                    if (name.EndsWith("*"))
                        return "op_PointerDereference";

                    // Conversion operators are recognised by their leading keyword, because their
                    // names end with the target type rather than a symbol.
                    if (name.StartsWith("explicit"))
                        return "op_Explicit";

                    if (name.StartsWith("implicit"))
                        return "op_Implicit";

                    if (name.EndsWith("true"))
                        return "op_True";

                    if (name.EndsWith("false"))
                        return "op_False";

                    // A one-parameter operator with none of these endings raises an error rather
                    // than producing a made-up name.
                    throw new ApplicationException("Unknown Unary operator '" + name + "'");

                case 2: // binary
                    string opName = codeFunction.Name;

                    // Three-character endings are tested first, so that '<<=' is not read as '<='
                    // or '=', and '->*' is not read as '*'.
                    if (opName.EndsWith("<<="))
                        return "op_LeftShiftAssignment";
                    if (opName.EndsWith(">>="))
                        return "op_RightShiftAssignment";
                    if (opName.EndsWith("->*"))
                        return "op_PointerToMemberSelection";

                    if (opName.EndsWith("&&"))
                        return "op_LogicalAnd";
                    if (opName.EndsWith("||"))
                        return "op_LogicalOr";

                    if (opName.EndsWith("<<"))
                        return "op_LeftShift";
                    if (opName.EndsWith(">>"))
                        return "op_RightShift";

                    // These two-character comparisons must precede the single '=' test further
                    // down, which would otherwise turn 'operator<=' into op_Assign.
                    if (opName.EndsWith("!="))
                        return "op_Inequality";
                    if (opName.EndsWith("=="))
                        return "op_Equality";
                    if (opName.EndsWith("<="))
                        return "op_LessThanOrEqual";
                    if (opName.EndsWith(">="))
                        return "op_GreaterThanOrEqual";
                    if (opName.EndsWith("->"))
                        return "op_MemberSelection";

                    // Compound assignments also sit before the single '=' test, which would
                    // otherwise claim every one of them as op_Assign.
                    if (opName.EndsWith("*="))
                        return "op_MultiplicationAssignment";
                    if (opName.EndsWith("-="))
                        return "op_SubtractionAssignment";
                    if (opName.EndsWith("^="))
                        return "op_ExclusiveOrAssignment";
                    if (opName.EndsWith("%="))
                        return "op_ModulusAssignment";
                    if (opName.EndsWith("+="))
                        return "op_AdditionAssignment";
                    if (opName.EndsWith("&="))
                        return "op_BitwiseAndAssignment";
                    if (opName.EndsWith("|="))
                        return "op_BitwiseOrAssignment";
                    if (opName.EndsWith("/="))
                        return "op_DivisionAssignment";

                    if (opName.EndsWith("+"))
                        return "op_Addition";
                    if (opName.EndsWith("-"))
                        return "op_Subtraction";
                    if (opName.EndsWith("*"))
                        return "op_Multiply";
                    if (opName.EndsWith("/"))
                        return "op_Division";
                    if (opName.EndsWith("%"))
                        return "op_Modulus";
                    if (opName.EndsWith("^"))
                        return "op_ExclusiveOr";
                    if (opName.EndsWith("&"))
                        return "op_BitwiseAnd";
                    if (opName.EndsWith("|"))
                        return "op_BitwiseOr";
                    if (opName.EndsWith("="))
                        return "op_Assign";
                    if (opName.EndsWith(","))
                        return "op_Comma";

                    // '>' and '<' come last, because earlier tests have already claimed '->',
                    // '>>', '>=' and the other longer forms ending in these characters.
                    if (opName.EndsWith(">"))
                        return "op_GreaterThan";
                    if (opName.EndsWith("<"))
                        return "op_LessThan";

                    throw new ApplicationException("Unknown Binary operator '" + opName + "'");
            }

            throw new ApplicationException("Only Unary and Binary operators supported");
        }

        /// <summary>
        /// Builds the dotted documentation name, without the type-code prefix, by recursing up
        /// through each element's parent. Members append their name to the parent type's name,
        /// types append to their namespace or enclosing type, and namespaces end the recursion with
        /// their full name. The checks run in the order function, property, variable, type,
        /// namespace, event, and any other element throws ArgumentException.
        /// </summary>
        private static string getFullNameForMember(CodeElement codeElement)
        {
            CodeFunction function = codeElement as CodeFunction;
            if (function != null)
                return getFullNameForMember((CodeElement)function.Parent) + "." + getFunctionName(function);

            CodeProperty property = codeElement as CodeProperty;
            if (property != null)
            {
                string propertyName = getFullPropertyName(property);

                // For C#, the indexer is documented under the name 'Item'.
                if (property.Language == EnvDteLanguage.CSharp && propertyName == "this")
                    propertyName = "Item";

                return getFullNameForMember((CodeElement)property.Parent) + "." + propertyName + getPropertyParameters(property);
            }

            CodeVariable variable = codeElement as CodeVariable;
            if (variable != null)
                return getFullNameForMember((CodeElement)variable.Parent) + "." + variable.Name;

            CodeType codeType = codeElement as CodeType;
            if (codeType != null)
            {
                // The type's own segment comes from getGenericName, so 'Map<K, V>' contributes
                // 'Map`2'.
                string typeName = getGenericName(codeType);

                CodeElement parent = codeType.Parent as CodeElement;

                // A parent that is not a CodeElement ends the recursion here. In a VB project, the
                // project's root namespace then goes in front, e.g. 'MyApp.Form1';
                // trimRootNamespace removes it again during lookups.
                if (parent == null)
                {
                    string rootNamespace = findRootNamespace(codeElement.ProjectItem.ContainingProject);

                    if (rootNamespace != null && rootNamespace != "")
                        return rootNamespace + "." + typeName;
                    else
                        return typeName;
                }
                else
                {
                    string parentName = getFullNameForMember(parent);

                    // A null parent name comes from a namespace-kind parent that is not a
                    // CodeNamespace; in that case the type's own name is used alone.
                    if (parentName == null)
                        return typeName;

                    return parentName + "." + typeName;
                }
            }

            // Namespaces return their complete full name, so the recursion stops here without
            // visiting outer namespaces.
            if (codeElement.Kind == vsCMElement.vsCMElementNamespace)
            {
                CodeNamespace codeNamespace = codeElement as CodeNamespace;
                if (codeNamespace != null)
                    return getFullNameForNamespace(codeElement);
                else
                    return null;

            }

            if (codeElement.Kind == vsCMElement.vsCMElementEvent)
            {
                // For DTE versions below 8.0, the event's own full name is used directly, after
                // the same separator and bracket normalisation as namespaces.
                if (new System.Version(codeElement.DTE.Version) < new Version(8, 0))
                    return getFullNameForNamespace(codeElement);

                // Need to use EnvDTE80.CodeEvent.Parent for private implementation to
                // overcome nasty bug where CodeEvent.Parent returns the interface, instead
                // of the implementing class.  MS have fixed this by adding the Parent
                // property to CodeEvent - so we use it via reflection.
                // It would be nicer if we added a reference to EnvDTE80 but it's not installed
                // in VS2003.
                Type t = Type.GetType("EnvDTE80.CodeEvent, EnvDTE80, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
                // The Parent property is read by reflection from the COM object. The recursion
                // then continues from that parent, with the event's short name appended.
                PropertyInfo pi = t.GetProperty("Parent");

                object parent = pi.GetValue(codeElement, null);

                return getFullNameForMember((CodeElement)parent) + "." + codeElement.Name;
            }

            throw new ArgumentException("Unknown CodeElement Kind " + codeElement.Kind);
        }

        /// <summary>
        /// Only VB projects report a root namespace, read from the project's RootNamespace
        /// property. Every other language gets null, which callers treat like an empty string.
        /// </summary>
        private static string findRootNamespace(Project project)
        {
            if (project.CodeModel.Language == EnvDteLanguage.VB)
                return (string)project.Properties.Item("RootNamespace").Value;

            return null;
        }

        /// <summary>
        /// Assembles a method's ID segment: the name, then '``' and the method's generic parameter
        /// count, then the parameter list, then '~' and the return type for conversion operators.
        /// For example, C# 'T Get&lt;T&gt;(int index)' gives 'Get``1(System.Int32)'.
        /// </summary>
        private static string getFunctionName(CodeFunction codeFunction)
        {
            string fullFunctionName = getFullFunctionName(codeFunction);

            // Constructors, destructors and operators replace the name entirely, so any
            // explicit-interface rewriting above is discarded for them.
            if (codeFunction.FunctionKind == vsCMFunction.vsCMFunctionConstructor)
            {
                // IsShared marks a static constructor, which documentation IDs name '#cctor'.
                if (codeFunction.IsShared)
                    fullFunctionName = "#cctor";
                else
                    fullFunctionName = "#ctor";
            }
            else if (codeFunction.FunctionKind == vsCMFunction.vsCMFunctionDestructor)
            {
                fullFunctionName = "Finalize";
            }
            else if (codeFunction.FunctionKind == vsCMFunction.vsCMFunctionOperator)
            {
                fullFunctionName = getOperatorSpecialName(codeFunction);
            }

            // Create returns null for languages other than C# and VB, which leaves no arity suffix
            // and no alias substitution in parameter types.
            GenericParameterAliases genericParameterAliases = GenericParameterAliases.Create(codeFunction);

            if (genericParameterAliases != null && genericParameterAliases.GenericParameterCount > 0)
                fullFunctionName += "``" + genericParameterAliases.GenericParameterCount;

            // The same aliases are passed down, so a parameter typed with a type parameter is
            // written as '``0' or '`0' rather than by its source name.
            string parameters = getParameters(codeFunction, genericParameterAliases);

            // A conversion operator is told apart by its return type: 'op_Implicit(A)~B'.
            if (isConversionOperatorSpecialName(fullFunctionName))
                parameters += "~" + getFullName(codeFunction.Type, codeFunction.Language, genericParameterAliases);

            return fullFunctionName + parameters;
        }

        /// <summary>
        /// Normalises a namespace's full name: '::' separators become dots, and for VB the
        /// bracketed identifiers lose their brackets. For example, 'Outer::Inner' gives
        /// 'Outer.Inner'.
        /// </summary>
        private static string getFullNameForNamespace(CodeElement codeNamespace)
        {
            string fullName = codeNamespace.FullName;

            string namespaceSeparator = getNamespaceSeparator(codeNamespace.Language);

            if (namespaceSeparator != ".")
                fullName = fullName.Replace(namespaceSeparator, ".");

            if (codeNamespace.Language == EnvDteLanguage.VB)
                fullName = fullName.Replace("[", "").Replace("]", "");

            return fullName;
        }

        /// <summary>
        /// Returns the element's last name segment, with its type parameter list replaced by a
        /// backtick and a count, for C# and VB only; other languages keep the segment as written.
        /// </summary>
        private static string getGenericName(CodeType codeType)
        {
            string typeName = getClassNameWithGenericParams(codeType);

            switch (codeType.Language)
            {
                case EnvDteLanguage.CSharp:
                    return reduceCSharpGenericName(typeName);
                case EnvDteLanguage.VB:
                    return reduceVBGenericName(typeName);
            }

            return typeName;
        }

        private static string getClassNameWithGenericParams(CodeType codeType)
        {
            string fullName = codeType.FullName;
            string cppSeparator = getNamespaceSeparator(codeType.Language);

            string typeName;

            // The text after the last separator is kept, so 'NS.Outer.Node<T>' gives 'Node<T>'; a
            // name with no separator is used whole.
            int cppSeparatorIndex = fullName.LastIndexOf(cppSeparator);

            if (cppSeparatorIndex == -1)
                typeName = fullName;
            else
                typeName = fullName.Substring(cppSeparatorIndex + cppSeparator.Length);

            // VB escaped identifiers such as '[Step]' lose their brackets.
            if (codeType.Language == EnvDteLanguage.VB)
                typeName = typeName.Replace("[", "").Replace("]", "");

            return typeName;
        }

        /// <summary>
        /// Any language not listed throws, which also stops getGenericName, getFullName and
        /// getFullNameForNamespace for elements in such a language.
        /// </summary>
        private static string getNamespaceSeparator(string language)
        {
            switch (language)
            {
                case EnvDteLanguage.CPlusPlus:
                case EnvDteLanguage.IDL:
                    return "::";
                case EnvDteLanguage.CSharp:
                case EnvDteLanguage.VB:
                case EnvDteLanguage.JSharp:
                    return ".";
            }

            throw new ApplicationException("Unknown language '" + language + "'");
        }

        /// <summary>
        /// 'Map&lt;K, V&gt;' ends with '&gt;', its parameter text 'K, V' splits into two names, and
        /// the result is 'Map`2'; a name without a trailing '&gt;' is returned unchanged.
        /// </summary>
        private static string reduceCSharpGenericName(string fullName)
        {
            if (fullName.EndsWith(">"))
            {
                int openIndex = fullName.LastIndexOf("<");
                if (openIndex == -1)
                    return fullName;

                // The length leaves out both the '<' and the closing '>'.
                string typeParameters = fullName.Substring(openIndex + 1, fullName.Length - openIndex - 2);
                string[] typeParameterNames = typeParameters.Split(",".ToCharArray());
                fullName = fullName.Substring(0, openIndex);
                fullName += "`" + typeParameterNames.Length;
            }

            return fullName;
        }

        /// <summary>
        /// This is the VB form: 'Map(Of K, V)' gives 'Map`2'. The 'Of ' prefix sits in the first
        /// piece and does not change the count of comma-separated names.
        /// </summary>
        private static string reduceVBGenericName(string fullName)
        {
            if (fullName.EndsWith(")"))
            {
                int openIndex = fullName.LastIndexOf("(");
                if (openIndex == -1)
                    return fullName;

                string typeParameters = fullName.Substring(openIndex + 1, fullName.Length - openIndex - 2);
                string[] typeParameterNames = typeParameters.Split(",".ToCharArray());
                fullName = fullName.Substring(0, openIndex);
                fullName += "`" + typeParameterNames.Length;
            }

            return fullName;
        }

        /// <summary>
        /// Renders a parameter or return type. The loop peels array and pointer layers off through
        /// ElementType, adding each layer's marker to the left of those already collected, so the
        /// outermost layer ends up rightmost. The innermost type is then named and the markers
        /// appended: for C# 'int*[]' the array adds '[]', the pointer makes it '*[]', and the
        /// result is 'System.Int32*[]'.
        /// </summary>
        private static string getFullName(CodeTypeRef codeTypeRef, string language, GenericParameterAliases genericParameterAliases)
        {
            string postfix = "";

            while (true)
            {
                CodeTypeRef elementType = null;

                // CodeTypeRef.ElementType not supported in VB.NET
                try
                {
                    elementType = codeTypeRef.ElementType;
                }
                catch (COMException)
                {
                    // When ElementType throws, the loop stops with the type reference as it
                    // stands, and the name is built after the loop.
                    break;
                }

                // A null element type means the innermost type has been reached. C++ types are
                // named from their signature text, and all others through getTypeFullName.
                if (elementType == null)
                {
                    if (language == EnvDteLanguage.CPlusPlus)
                        return getFullNameFromMCppSignature(codeTypeRef.AsFullName, postfix);
                    else
                        return getTypeFullName(codeTypeRef, genericParameterAliases) + postfix;
                }

                if (codeTypeRef.TypeKind == vsCMTypeRef.vsCMTypeRefPointer)
                {
                    postfix = '*' + postfix;
                }
                else if (codeTypeRef.TypeKind == vsCMTypeRef.vsCMTypeRefArray)
                {
                    int rank = getArrayRank(codeTypeRef, elementType);

                    string bounds = "";

                    // Single-dimension arrays get plain '[]'. For higher ranks, each dimension
                    // gets '0:' outside C++, so C# 'int[,]' gives 'System.Int32[0:,0:]', while C++
                    // gives '[,]'.
                    if (rank > 1)
                    {
                        for (int i = 0; i < rank; i++)
                        {
                            if (i > 0)
                                bounds += ',';

                            if (language != EnvDteLanguage.CPlusPlus)
                            {
                                // Appending the int 0 to a string writes the character '0'.
                                bounds += 0;
                                bounds += ':';
                            }
                        }
                    }

                    postfix = "[" + bounds + "]" + postfix;
                }

                codeTypeRef = elementType;
            }

            // Reached only when ElementType threw; the current reference is then named directly,
            // with the collected markers appended.
            if (language == EnvDteLanguage.CPlusPlus)
                return getFullNameFromMCppSignature(codeTypeRef.AsFullName, postfix);

            string typeFullName = getTypeFullName(codeTypeRef, genericParameterAliases);

            postfix = typeFullName + postfix;

            return postfix;
        }

        /// <summary>
        /// Names a type that is neither an array nor a pointer. It starts from AsFullName, swaps
        /// type parameters for their aliases and turns generic angle brackets into braces, so
        /// 'System.Collections.Generic.List&lt;T&gt;' inside Add&lt;T&gt; becomes
        /// 'System.Collections.Generic.List{``0}'.
        /// </summary>
        private static string getTypeFullName(CodeTypeRef codeTypeRef, GenericParameterAliases genericParameterAliases)
        {
            string typeFullName = codeTypeRef.AsFullName;

            // To support use of Void type (which is not in the CodeTypeRef list)
            if (typeFullName.Length == 0)
                typeFullName = "System.Void";

            if (genericParameterAliases != null)
                typeFullName = genericParameterAliases.SubstituteAliases(typeFullName);

            typeFullName = typeFullName.Replace('<', '{');
            typeFullName = typeFullName.Replace('>', '}');
            return typeFullName;
        }

        /// <summary>
        /// Builds a C++ type name. A built-in C++ type maps to its System name; otherwise the first
        /// space-separated word is taken, with '::' turned into dots. The ' __gc *' or ' __gc
        /// &amp;' marker is then deleted and every other character except '&amp;' and '*' dropped,
        /// so 'System::String __gc *' yields 'System.String' and 'int*' yields 'System.Int32*',
        /// before the postfix is appended.
        /// </summary>
        private static string getFullNameFromMCppSignature(string fullName, string postfix)
        {
            string primativeTypeName = getPrimativeTypeName(fullName);
            if (primativeTypeName == null)
                primativeTypeName = fullName.Split(' ')[0].Replace("::", ".");

            string strippedDownSignature = Regex.Replace(fullName, " __gc [&*]", "");
            strippedDownSignature = Regex.Replace(strippedDownSignature, @"[^&*]", "");

            fullName = primativeTypeName + strippedDownSignature + postfix;
            return fullName;
        }

        /// <summary>
        /// Matches a leading run of space-separated C++ built-in type keywords, so 'unsigned long
        /// long' is captured whole, and maps the run to its System type. A run missing from the
        /// table, such as 'long double', throws; text that does not start with a keyword returns
        /// null.
        /// </summary>
        private static string getPrimativeTypeName(string fullName)
        {
            Match match = Regex.Match(fullName, "^([ ]?(unsigned|bool|char|wchar_t|double|short|int|long|__int64|float|void))+");
            if (!match.Success)
                return null;

            string typeName = match.Value;

            switch (typeName)
            {
                case "bool":
                    return "System.Boolean";
                case "unsigned char":
                    return "System.Byte";
                case "wchar_t":
                    return "System.Char";
                case "double":
                    return "System.Double";
                case "short":
                    return "System.Int16";
                case "int":
                case "long":
                    return "System.Int32";
                case "__int64":
                case "long long":
                    return "System.Int64";
                case "char":
                    return "System.SByte";
                case "float":
                    return "System.Single";
                case "unsigned short":
                    return "System.UInt16";
                case "unsigned int":
                case "unsigned long":
                    return "System.UInt32";
                case "unsigned __int64":
                case "unsigned long long":
                    return "System.UInt64";
                case "void":
                    return "System.Void";
            }

            throw new Exception("Unknown primative type: " + typeName);
        }

        /// <summary>
        /// Decides ref or out from the parameter's source text, read from its start point to its
        /// end point. C++ looks for an Out attribute or any '&amp;', VB for a leading 'ByRef ',
        /// optionally after '&lt;Out&gt; ', and C# for the word ref or out followed by whitespace.
        /// Other languages always give false.
        /// </summary>
        private static bool isRefOrOut(CodeParameter codeParameter)
        {
            string paramText = codeParameter.StartPoint.CreateEditPoint().GetText(codeParameter.EndPoint);

            switch (codeParameter.Language)
            {
                case EnvDteLanguage.CPlusPlus:
                    if (paramText.IndexOf("::Out]") != -1)
                        return true;
                    if (paramText.IndexOf("[Out]") != -1)
                        return true;
                    if (paramText.IndexOf("&") != -1)
                        return true;
                    return false;

                case EnvDteLanguage.VB:
                    if (paramText.StartsWith("ByRef "))
                        return true;
                    if (paramText.StartsWith("<Out> ByRef "))
                        return true;
                    return false;

                case EnvDteLanguage.CSharp:
                    // The word boundary keeps identifiers such as 'prefix' or 'layout' from
                    // counting as the keyword.
                    if (Regex.Match(paramText, @"\s*\b(ref|out)\s+").Success)
                        return true;
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Compares the type's text with its element type's text: whatever follows the element's
        /// text is the suffix, and a '*' anywhere in it counts as a pointer.
        /// </summary>
        private static bool isPointer(CodeTypeRef codeTypeRef, CodeTypeRef elementType)
        {
            string typeRefName = codeTypeRef.AsString.Trim();
            string elementTypeName = elementType.AsString.Trim();

            string postfix = typeRefName.Substring(elementTypeName.Length);

            return (postfix.IndexOf('*') != -1);
        }

        /// <summary>
        /// Reads Rank from the code model. If that throws, the rank is counted from text instead:
        /// the part of the type's text after the element type's text is scanned for commas, so
        /// 'int[,]' against 'int' leaves '[,]' and gives rank 2.
        /// </summary>
        private static int getArrayRank(CodeTypeRef codeTypeRef, CodeTypeRef elementType)
        {
            int rank;

            try
            {
                rank = codeTypeRef.Rank;
            }
            catch // Work around VS{2003,2005,2008}ExtenibilityModel.dll being hopeless with 2D arrays
            {
                rank = 1;

                string typeRefName = codeTypeRef.AsString.Trim();
                string elementTypeName = elementType.AsString.Trim();

                string postfix = typeRefName.Substring(elementTypeName.Length);

                foreach (char c in postfix)
                    if (c == ',')
                        rank++;
            }

            return rank;
        }

        #region FindCodeElement

        /// <summary>
        /// Finds the CodeElement corresponding to the given cref attribute of a
        /// filterdef XML node.
        /// </summary>
        public static CodeElement FindCodeElement(DTE dte, string cref)
        {
            // Defaults to matching parameter lists exactly.
            return FindCodeElement(dte, cref, true);
        }

        /// <summary>
        /// Searches every project in the solution, in the order ProjectUtils returns them, and
        /// returns the first match, so a cref present in several projects resolves to the earliest
        /// one.
        /// </summary>
        public static CodeElement FindCodeElement(DTE dte, string cref, bool matchParameters)
        {
            Project[] projects = TortaTec.EnvDte.ProjectUtils.FindProjectsInSolution(dte.Solution);

            foreach (Project project in projects)
            {
                // A failure in one project is traced, and the search continues with the next
                // project.
                try
                {
                    CodeElement element = FindCodeElement(project, cref, matchParameters);
                    if (element != null)
                        return element;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike FindCodeElement, this keeps going after a match and returns every project that
        /// holds the cref, always comparing parameter lists; an empty array means none did.
        /// </summary>
        public static Project[] FindProjects(DTE dte, string cref)
        {
            ArrayList projects = new ArrayList();

            Project[] allProjects = TortaTec.EnvDte.ProjectUtils.FindProjectsInSolution(dte.Solution);

            foreach (Project project in allProjects)
            {
                try
                {
                    CodeElement element = FindCodeElement(project, cref, true);
                    if (element != null)
                        projects.Add(project);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                }
            }

            return (Project[])projects.ToArray(typeof(Project));
        }

        public static CodeElement FindCodeElement(EnvDTE.Project project, string cref)
        {
            return FindCodeElement(project, cref, true);
        }

        /// <summary>
        /// A project without a readable code model yields null; failures inside the lookup itself
        /// still propagate from here.
        /// </summary>
        public static CodeElement FindCodeElement(EnvDTE.Project project, string cref, bool matchParameters)
        {
            CodeModel codeModel = findCodeModel(project);

            if (codeModel == null)
                return null;

            CodeElement element = findCodeElement(codeModel, cref, matchParameters);

            if (element == null)
                return null;

            return element;
        }

        /// <summary>
        /// Any exception from reading CodeModel is traced by its message and turned into null,
        /// which callers treat as no match.
        /// </summary>
        private static CodeModel findCodeModel(Project project)
        {
            try
            {
                return project.CodeModel;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Gets the code element corresponding to an cref attribute of a filterdef
        /// XML node.
        /// </summary>
        private static CodeElement findCodeElement(CodeModel codeModel, string cref, bool matchParameters)
        {
            XmlName xmlName = XmlDocumentationUtilities.ParseXmlName(cref);

            // Types, fields and events are found by name alone, while properties and methods are
            // found by comparing whole generated IDs, so overloads are told apart only for those
            // two. 'O' and unknown codes give null.
            switch (xmlName.TypeCode)
            {
                case 'T':
                    return findTypeCodeElement(codeModel, xmlName.TypeName);

                case 'N':
                    // Substring(2) drops the type code and its colon, leaving the namespace path.
                    return findNamespaceCodeElement(codeModel, cref.Substring(2));

                case 'F':
                    return findFieldCodeElement(codeModel, xmlName.TypeName, xmlName.MemberName);

                case 'P':
                    return findPropertyCodeElement(codeModel, xmlName.TypeName, cref);

                case 'E':
                    return findEventCodeElement(codeModel, xmlName.TypeName, xmlName.MemberName);

                case 'M':
                    return findMethodCodeElement(codeModel, xmlName.TypeName, cref, matchParameters);

                case 'O':
                    break;
            }

            return null;
        }

        private static CodeElement findTypeCodeElement(CodeModel codeModel, string typeName)
        {
            return (CodeElement)findCodeTypeFromFullName(codeModel, typeName);
        }

        private static CodeElement findFieldCodeElement(CodeModel codeModel, string typeName, string memberName)
        {
            CodeType codeType = findCodeTypeFromFullName(codeModel, typeName);

            if (codeType == null)
                return null;

            // Only direct members of the resolved type are searched. A field ID is also accepted
            // when the member it names is an event.
            CodeElement field = codeType.Members.Item(memberName);

            if (field.Kind != vsCMElement.vsCMElementVariable
                && field.Kind != vsCMElement.vsCMElementEvent)
                return null;

            return field;
        }

        private static CodeElement findPropertyCodeElement(CodeModel codeModel, string typeName, string cref)
        {
            CodeType codeType = findCodeTypeFromFullName(codeModel, typeName);

            if (codeType == null)
                return null;

            // Each property of the type is turned into its own ID with GetNameForMember and
            // compared with the cref. Parameter lists, root namespace and '#' interface names must
            // therefore match exactly.
            foreach (CodeElement element in codeType.Members)
            {
                if (element.Kind != vsCMElement.vsCMElementProperty)
                    continue;

                string elementCRef = GetNameForMember(element);

                if (cref == elementCRef)
                    return element;
            }

            return null;
        }

        private static CodeElement findEventCodeElement(CodeModel codeModel, string typeName, string memberName)
        {
            CodeType codeType = findCodeTypeFromFullName(codeModel, typeName);

            if (codeType == null)
                return null;

            CodeElement field = codeType.Members.Item(memberName);

            if (field.Kind != vsCMElement.vsCMElementEvent)
                return null;

            return field;
        }

        private static CodeElement findMethodCodeElement(CodeModel codeModel, string typeName, string cref, bool matchParameters)
        {
            CodeType codeType = findCodeTypeFromFullName(codeModel, typeName);

            if (codeType == null)
                return null;

            // Methods are matched the same way as properties: each function member's generated ID
            // is compared with the cref as a whole string.
            foreach (CodeElement element in codeType.Members)
            {
                if (element.Kind != vsCMElement.vsCMElementFunction)
                    continue;

                string elementCRef = GetNameForMember(element);

                // Without parameter matching, the generated ID loses its parameter list before the
                // comparison, so the cref passed in must lack one too; the first overload in
                // member order then wins.
                if (!matchParameters)
                    elementCRef = excludeParameters(elementCRef);

                if (cref == elementCRef)
                    return element;
            }

            return null;
        }

        /// <summary>
        /// Reparses an ID and rebuilds it with a null parameter list, keeping its type code, type
        /// name, member name and return type.
        /// </summary>
        private static string excludeParameters(string cref)
        {
            XmlName xmlName = XmlDocumentationUtilities.ParseXmlName(cref);

            xmlName = new XmlName(xmlName.TypeCode, xmlName.TypeName, xmlName.MemberName, null, xmlName.ReturnType);

            return XmlDocumentationUtilities.BuildXmlName(xmlName);
        }

        private static CodeType findCodeTypeFromFullName(CodeModel codeModel, string fullName)
        {
            return findCodeElementFromFullName(codeModel, fullName) as CodeType;
        }

        private static CodeElement findNamespaceCodeElement(CodeModel codeModel, string ns)
        {
            CodeElement element = findCodeElementFromFullName(codeModel, ns);

            // An element found along the path is accepted only if it is a namespace.
            return (element != null && element.Kind == vsCMElement.vsCMElementNamespace) ? element : null;
        }

        /// <summary>
        /// Resolves a dotted name one segment at a time, starting from the code model's top-level
        /// elements and descending into each namespace's or type's members; a missing segment gives
        /// null. For a VB project with root namespace 'MyApp', 'MyApp.Forms.Main' is first cut to
        /// 'Forms.Main'.
        /// </summary>
        private static CodeElement findCodeElementFromFullName(CodeModel codeModel, string fullName)
        {
            fullName = trimRootNamespace(codeModel, fullName);

            // Nested types are reached through ordinary dots, matching how getFullNameForMember
            // joins them. Generic segments must be in 'Name`N' form, because getElementName
            // compares them that way.
            string[] ids = fullName.Split('.');

            CodeElements codeElements = codeModel.CodeElements;
            CodeElement codeElement = null;

            foreach (string id in ids)
            {
                codeElement = findCodeElement(codeElements, id);
                if (codeElement == null)
                    return null;

                CodeNamespace codeNamespace = codeElement as CodeNamespace;
                if (codeNamespace != null)
                    codeElements = codeNamespace.Members;
                else
                {
                    CodeType codeType = codeElement as CodeType;
                    if (codeType != null)
                        codeElements = codeType.Members;
                    else
                        codeElements = null;
                }
            }

            return codeElement;
        }

        private static string trimRootNamespace(CodeModel codeModel, string fullName)
        {
            // Removes the VB root namespace that getFullNameForMember puts in front of top-level
            // type names, so the rest can be walked from the code model root; codeModel.Parent is
            // the owning project.
            string rootNamespace = findRootNamespace(codeModel.Parent);
            if (rootNamespace != null && rootNamespace != "")
            {
                string rootNamespacePrefix = rootNamespace + ".";
                // Only the prefix followed by a dot is removed, so with root 'App' the name
                // 'AppTools.X' is kept whole.
                if (fullName.StartsWith(rootNamespacePrefix))
                    fullName = fullName.Substring(rootNamespacePrefix.Length);
            }

            return fullName;
        }

        /// <summary>
        /// Returns the first element whose name equals the segment. Types whose info location is
        /// not the project are skipped, so only source types match, while namespaces are matched
        /// wherever they come from.
        /// </summary>
        private static CodeElement findCodeElement(CodeElements codeElements, string name)
        {
            foreach (CodeElement element in codeElements)
            {
                if (element.IsCodeType
                    && element.InfoLocation != vsCMInfoLocation.vsCMInfoLocationProject)
                    continue;

                string elementName = getElementName(element);

                if (elementName == name)
                    return element;
            }

            return null;
        }

        /// <summary>
        /// Types are compared by their reduced generic name, e.g. 'Map`2', and other elements by
        /// their plain Name.
        /// </summary>
        private static string getElementName(CodeElement codeElement)
        {
            if (codeElement.IsCodeType)
            {
                CodeType codeType = (CodeType)codeElement;
                return getGenericName(codeType);
            }

            return codeElement.Name;
        }

        #endregion FindCodeElement

        /// <summary>
        /// Language identifiers used by the code model.
        /// </summary>
        private sealed class EnvDteLanguage
        {
            /// <summary>
            /// Each constant is compared as an exact string, braces and case included, with the
            /// Language value of code model elements, parameters and project code models.
            /// </summary>
            public const string CPlusPlus = "{B5E9BD32-6D3E-4B5D-925E-8A43B79820B4}";
            public const string VB = "{B5E9BD33-6D3E-4B5D-925E-8A43B79820B4}";
            public const string CSharp = "{B5E9BD34-6D3E-4B5D-925E-8A43B79820B4}";
            public const string IDL = "{B5E9BD36-6D3E-4B5D-925E-8A43B79820B4}";
            public const string JSharp = "{E6FDF8BF-F3D1-11D4-8576-0002A516ECE8}";

            private EnvDteLanguage()
            {
            }
        }

        /// <summary>
        /// Simple helper for finding interfaces
        /// This is used in finding CMElementFunctions implementing interfaces
        /// </summary>
        private class CodeInterfacesVisitor
        {
            /// <summary>
            /// Holds the interfaces in the order they were reached. The same interface can appear
            /// more than once when it is reached by several paths; callers stop at the first match,
            /// so order decides the result.
            /// </summary>
            public ICollection CodeInterfaces
            {
                get
                {
                    return _codeInterfaces;
                }
            }

            public CodeElements VisitCodeElements(CodeElements codeElements)
            {
                foreach (CodeElement codeElement in codeElements)
                    VisitCodeElement(codeElement);

                return codeElements;
            }

            /// <summary>
            /// Only classes and interfaces are followed; anything else in a Bases or
            /// ImplementedInterfaces collection is ignored.
            /// </summary>
            public CodeElement VisitCodeElement(CodeElement codeElement)
            {
                CodeClass codeClass = codeElement as CodeClass;
                if (codeClass != null)
                    VisitCodeClass(codeClass);

                CodeInterface codeInterface = codeElement as CodeInterface;
                if (codeInterface != null)
                    VisitCodeInterface(codeInterface);

                return codeElement;
            }

            /// <summary>
            /// Visits the class's implemented interfaces before its base classes, so interfaces
            /// declared on the class itself come first; each base class is then visited the same
            /// way, recursively.
            /// </summary>
            public CodeClass VisitCodeClass(CodeClass codeClass)
            {
                VisitCodeElements(codeClass.ImplementedInterfaces);
                VisitCodeElements(codeClass.Bases);

                return codeClass;
            }

            /// <summary>
            /// Records the interface first and then walks its base interfaces, so inherited
            /// interfaces are listed after the interface that extends them.
            /// </summary>
            public CodeInterface VisitCodeInterface(CodeInterface codeInterface)
            {
                _codeInterfaces.Add(codeInterface);
                VisitCodeElements(codeInterface.Bases);

                return codeInterface;
            }

            private ArrayList _codeInterfaces = new ArrayList();
        }

        /// <summary>
        /// Maps the type parameter names in scope of a method to documentation ID placeholders. The
        /// method's own parameters become '``0', '``1' and so on, and the enclosing types'
        /// parameters become '`0', '`1', numbered from the outermost type inwards.
        /// SubstituteAliases then rewrites type names using those placeholders.
        /// </summary>
        private class GenericParameterAliases
        {
            public int GenericParameterCount
            {
                get { return genericParameterCount; }
            }

            /// <summary>
            /// Rewrites each run of letters, digits, underscores and dots that exactly equals a
            /// known parameter name, copying separators as they are. With T aliased to '``0',
            /// 'List&lt;T&gt;' becomes 'List&lt;``0&gt;', while a dotted run such as 'NS.T' is left
            /// alone, because the whole run is looked up.
            /// </summary>
            public string SubstituteAliases(string param)
            {
                // With no aliases the input is returned untouched, and no regex work is done.
                if (genericTypeAliases.Count == 0)
                    return param;

                string result = "";

                // The pattern can also match empty text at the end of the input; that match adds
                // nothing, because the empty name has no alias.
                MatchCollection matches = Regex.Matches(param, @"([A-Za-z0-9_.]*)([^A-Za-z0-9_.]*)");

                foreach (Match m in matches)
                {
                    string name = m.Groups[1].Value;
                    string suffix = m.Groups[2].Value;
                    string alias = (string)genericTypeAliases[name];
                    if (alias != null)
                        name = alias;
                    result += name + suffix;
                }

                return result;
            }

            /// <summary>
            /// Only C# and VB get an instance, each with its own generic bracket syntax; other
            /// languages get null, which callers check for.
            /// </summary>
            public static GenericParameterAliases Create(CodeFunction codeFunction)
            {
                switch (codeFunction.Language)
                {
                    case EnvDteLanguage.CSharp:
                        return new GenericParameterAliases(codeFunction, "<", ">");
                    case EnvDteLanguage.VB:
                        return new GenericParameterAliases(codeFunction, "(Of ", ")");
                }

                return null;
            }

            private GenericParameterAliases(CodeFunction codeFunction, string open, string close)
            {
                this.genericTypeAliases = new Hashtable();

                this.open = open;
                this.close = close;

                addGenericParameterAliases(codeFunction);

                // The enclosing types' parameters are added after the method's own, each group
                // numbered by its own counter.
                CodeType parent = (CodeType)codeFunction.Parent;

                addGenericTypeAliases(parent);
            }

            private void addGenericParameterAliases(CodeFunction codeFunction)
            {
                // Method type parameters use the '``' prefix and genericParameterCount, which
                // getFunctionName appends as the method's arity.
                addGenericParameterAliases((CodeElement)codeFunction, "``", ref genericParameterCount);
            }

            /// <summary>
            /// Recursing to the outer type before adding this type's parameters makes the numbering
            /// start at the outermost type: for Outer&lt;A&gt;.Inner&lt;B&gt;, A is '`0' and B is
            /// '`1'.
            /// </summary>
            private void addGenericTypeAliases(CodeType codeClass)
            {
                CodeType parent = codeClass.Parent as CodeType;
                if (parent != null)
                    addGenericTypeAliases(parent);

                addGenericParameterAliases((CodeElement)codeClass, "`", ref genericTypeCount);
            }

            /// <summary>
            /// Reads the parameter names from the element's full name, taking the text between Name
            /// plus the opening bracket and the closing bracket. For 'NS.Map&lt;K, V&gt;' with Name
            /// 'Map', the search text becomes '.Map&lt;', found at index 2, which leaves 'K, V', so
            /// K takes the next alias and V the one after. Elements whose full name does not end
            /// with the closing bracket have no parameters and are skipped.
            /// </summary>
            private void addGenericParameterAliases(CodeElement codeElement, string aliasPrefix, ref int count)
            {
                string name = codeElement.FullName;

                if (!name.EndsWith(close))
                    return;

                string codeElementName = codeElement.Name;
                string start = codeElementName + open;
                int offset = 0;

                // When the full name does not begin with the name and bracket, they are searched
                // for after a dot, and the last occurrence is used, so the element's own segment
                // is taken rather than an outer type of the same name.
                if (!name.StartsWith(start))
                {
                    start = "." + start;
                    offset = name.LastIndexOf(start);
                    if (offset == -1)
                        return;
                }

                string typeParameters = name.Substring(offset + start.Length, name.Length - offset - start.Length - close.Length);

                string[] typeParameterNames = typeParameters.Split(",".ToCharArray());

                foreach (string typeParameterName in typeParameterNames)
                {
                    string trimmedName = typeParameterName.Trim();
                    // count is passed by reference, so the numbering continues across every call
                    // that shares the same counter.
                    string alias = aliasPrefix + count;
                    genericTypeAliases.Add(trimmedName, alias);
                    count++;
                }
            }

            /// <summary>
            /// These are the language's generic brackets, '&lt;' and '&gt;' for C# or '(Of ' and
            /// ')' for VB, set once in the constructor.
            /// </summary>
            private string open, close;

            /// <summary>
            /// Counts the method's own type parameters and is exposed as GenericParameterCount;
            /// genericTypeCount only drives the numbering of enclosing types' parameters.
            /// </summary>
            int genericParameterCount;
            int genericTypeCount;
            IDictionary genericTypeAliases;
        }
    }
}
