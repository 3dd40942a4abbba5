/*
 * Resolves a debugger stack frame to the reflection member it is running, and returns that
 * member's assembly file path and a documentation cref. The public entry hands the frame's COM
 * pointer to a temporary AppDomain. There a remote instance rebuilds the frame and reads its
 * locals, arguments, module and function name. It then normalizes them per language (C#, Basic,
 * others treated as C#): accessors become get_/set_ names, keywords become full type names, and
 * generic suffixes become backtick arity. Finally it loads the module and matches name, arity,
 * parameter names and types against the declared methods or constructors.
 */
using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using TortaTec.Xml.Documentation;
using Expression=EnvDTE.Expression;
using Thread=System.Threading.Thread;

namespace AlneRio.Services.Reflector {
	/// <summary>
	/// Derives from MarshalByRefObject so that CreateInstanceAndUnwrap returns a proxy, and the
	/// instance methods below run inside the sandbox domain rather than the caller's.
	/// </summary>
	public class StackFrameUtils : MarshalByRefObject {
		/// <summary>
		/// Writes the frame's function name, language, module and return type, then every argument
		/// and local as "name, type", to Trace; it keeps no state and is not used by the lookup
		/// path.
		/// </summary>
		public static void Dump(EnvDTE.StackFrame stackFrame) {
			Trace.WriteLine(stackFrame.FunctionName, "FunctionName");
			Trace.WriteLine(stackFrame.Language, "Language");
			Trace.WriteLine(stackFrame.Module, "Module");
			Trace.WriteLine(stackFrame.ReturnType, "ReturnType");
			Trace.WriteLine("");
			Trace.WriteLine("Arguments");
			foreach (Expression e in stackFrame.Arguments)
				Trace.WriteLine(e.Name + ", " + e.Type);
			Trace.WriteLine("");
			Trace.WriteLine("Locals");
			foreach (Expression e in stackFrame.Locals)
				Trace.WriteLine(e.Name + ", " + e.Type);
		}

		/// <summary>
		/// Returns false with both outputs null when no member is resolved; exceptions thrown by
		/// findMember for an unmatched type, method or constructor reach the caller.
		/// </summary>
		public static bool GetAssemblyFileAndCref(EnvDTE.StackFrame stackFrame, out string assemblyFile, out string cref) {
			return getAssemblyFileAndCrefFromSandbox(stackFrame, out assemblyFile, out cref);
		}

		static bool getAssemblyFileAndCrefFromSandbox(EnvDTE.StackFrame stackFrame, out string assemblyFile, out string cref) {
			// The frame crosses the domain boundary as a raw IUnknown pointer;
			// GetIUnknownForObject adds a reference that the finally block releases after the
			// sandbox is gone.
			IntPtr stackFrameIPtr = Marshal.GetIUnknownForObject(stackFrame);
			// The sandbox's base directory is the folder of this assembly's code base, so the
			// remote StackFrameUtils type can be resolved when it is created there.
			string actualFile = new System.Uri(typeof(StackFrameUtils).Assembly.CodeBase).LocalPath;
			string actualDir = Path.GetDirectoryName(actualFile);
			// Assemblies loaded with LoadFrom during the lookup belong to this domain and are
			// dropped when it is unloaded, instead of staying in the calling domain.
			AppDomain sandbox = AppDomain.CreateDomain("StackFrameUtils", null, actualDir, null, false);
			try {
				StackFrameUtils utils = (StackFrameUtils)sandbox.CreateInstanceAndUnwrap(typeof(StackFrameUtils).Assembly.FullName, typeof(StackFrameUtils).FullName);
				// The out strings are marshaled back through the proxy before the domain is
				// unloaded in the finally block.
				return utils.getAssemblyFileAndCref(stackFrameIPtr, out assemblyFile, out cref);
			}
			finally {
				// Unloading happens first; the remote side has already released its own runtime
				// callable wrapper, and the pointer reference is released last.
				AppDomain.Unload(sandbox);
				Marshal.Release(stackFrameIPtr);
			}
		}

		/// <summary>
		/// Runs in the sandbox: turns the pointer back into a frame object and releases that COM
		/// wrapper in finally, even when the lookup throws.
		/// </summary>
		bool getAssemblyFileAndCref(IntPtr stackFramePtr, out string assemblyFile, out string cref) {
			EnvDTE.StackFrame stackFrame = (EnvDTE.StackFrame)Marshal.GetObjectForIUnknown(stackFramePtr);
			try {
				return getAssemblyFileAndCref(stackFrame, out assemblyFile, out cref);
			} finally {
				if (Marshal.IsComObject(stackFrame))
					Marshal.ReleaseComObject(stackFrame);
			}
		}

		/// <summary>
		/// On success the cref comes from MemberInfoUtilities.GetNameForMember and the file from
		/// the declaring type's assembly Location; on a null member both outputs are null.
		/// </summary>
		bool getAssemblyFileAndCref(EnvDTE.StackFrame stackFrame, out string assemblyFile, out string cref) {
			MemberInfo member = getMember(stackFrame);
			if (member == null) {
				assemblyFile = null;
				cref = null;
				return false;
			}

			cref = MemberInfoUtilities.GetNameForMember(member);
			assemblyFile = member.DeclaringType.Assembly.Location;
			return true;
		}

		/// <summary>
		/// A local named "this" (C# and default) or "Me" (Basic) marks an instance frame, and its
		/// type string becomes the runtime type path; static frames leave typeName null, which
		/// sends splitTypeAndMethod down its name-splitting branch.
		/// </summary>
		private MemberInfo getMember(EnvDTE.StackFrame stackFrame) {
			bool isInstance = false;
			string typeName = null;
			foreach (Expression expression in stackFrame.Locals) {
				string thisKeyword;
				switch (stackFrame.Language) {
					case "Basic":
						thisKeyword = "Me";
						break;
					case "C#":
					default:
						thisKeyword = "this";
						break;
				}
				if (expression.Name == thisKeyword) {
					isInstance = true;
					typeName = expression.Type;
					// Anything from " {" onward is cut from the type string, e.g. "A.B {X}"
					// becomes "A.B".
					int bracketIndex = typeName.IndexOf(" {");
					if (bracketIndex != -1)
						typeName = typeName.Substring(0, bracketIndex);
					break;
				}
			}

			// Names and normalized types are kept in frame order, because matchMethodArgs compares
			// them with the parameters by position.
			ArrayList argNames = new ArrayList();
			ArrayList argTypes = new ArrayList();
			foreach (Expression e in stackFrame.Arguments) {
				argNames.Add(e.Name);
				argTypes.Add(fixArgumentTypeName(e.Type, stackFrame.Language));
			}

			// The frame's Module string is used as the file path to load.
			Assembly assembly = getAssembly(stackFrame.Module);
			if (assembly == null) {
				Debug.WriteLine("Couldn't find asssembly " + stackFrame.Module);
				return null;
			}

			// Order matters: accessor names are rewritten before splitting, generic arguments are
			// trimmed from the method name before the constructor test compares it with the class
			// name.
			string functionName = getFunctionName(stackFrame);
			string typePath, methodName;
			splitTypeAndMethod(functionName, typeName, stackFrame.Language, out typePath, out methodName);

			int genericArgumentsCount;
			methodName = trimGenericArguments(methodName, stackFrame.Language, out genericArgumentsCount);

			bool isConstructor = findIsConstructor(typePath, methodName, stackFrame.Language);
			return findMember(assembly, typePath, methodName, genericArgumentsCount, (string[])argNames.ToArray(typeof(string)), (string[])argTypes.ToArray(typeof(string)), isInstance, isConstructor);
		}

		/// <summary>
		/// Basic constructors are named "New"; otherwise the method name must equal the last
		/// segment of the type path without its arity, e.g. typePath "Ns.List`1" and methodName
		/// "List" give true.
		/// </summary>
		static bool findIsConstructor(string typePath, string methodName, string language) {
			if (language == "Basic")
				return methodName == "New";
			string[] splitName = splitCSharpNames(typePath);
			string className = splitName[splitName.Length - 1];
			// index > 0 only strips a backtick that follows at least one character.
			int index = className.IndexOf("`");
			if (index > 0)
				className = className.Substring(0, index);
			return methodName == className;
		}

		/// <summary>
		/// Turns a trailing ".get" or ".set" into the accessor method name, e.g. "Ns.Foo.Count.get"
		/// becomes "Ns.Foo.get_Count"; Basic names are returned unchanged.
		/// </summary>
		string getFunctionName(EnvDTE.StackFrame stackFrame) {
			string functionName = stackFrame.FunctionName;
			// VB property "get"s get crossed over with methods named "get"
			switch (stackFrame.Language) {
				case "C#":
					functionName = fixPropertyName(functionName, "get", stackFrame.Language);
					functionName = fixPropertyName(functionName, "set", stackFrame.Language);
					break;
				case "Basic":
					break;
				default:
					functionName = fixPropertyName(functionName, "get", stackFrame.Language);
					functionName = fixPropertyName(functionName, "set", stackFrame.Language);
					break;
			}
			return functionName;
		}

		/// <summary>
		/// Chooses the keyword table by language; unknown languages use the C# rules.
		/// </summary>
		static string fixArgumentTypeName(string argumentType, string language) {
			switch (language) {
				case "C#":
					argumentType = expandCSharpType(argumentType);
					break;
				case "Basic":
					argumentType = expandVisualBasicType(argumentType);
					break;
				default:
					argumentType = expandCSharpType(argumentType);
					break;
			}
			return argumentType;
		}

		/// <summary>
		/// Immutable pair of a language keyword and the full CLR type name it stands for.
		/// </summary>
		class BuiltInType {
			private string name;
			private string fullName;

			public BuiltInType(string name, string fullName) {
				this.name = name;
				this.fullName = fullName;
			}

			public string Name { get { return name; } }
			public string FullName { get { return fullName; } }
		}

		/// <summary>
		/// "ref " and "out " prefixes become a trailing "&amp;", then a keyword alone or followed
		/// by "[" or "&amp;" is replaced, e.g. "ref int" becomes "int&amp;", then
		/// "System.Int32&amp;", and "int[]" becomes "System.Int32[]"; other names are returned
		/// unchanged.
		/// </summary>
		static string expandCSharpType(string typeName) {
			if (typeName.StartsWith("ref "))
				typeName = typeName.Substring("ref ".Length) + "&";
			if (typeName.StartsWith("out "))
				typeName = typeName.Substring("out ".Length) + "&";

			BuiltInType[] builtInTypes = new BuiltInType[15];
			builtInTypes[ 0] = new BuiltInType("bool", "System.Boolean");
			builtInTypes[ 1] = new BuiltInType("byte", "System.Byte");
			builtInTypes[ 2] = new BuiltInType("sbyte", "System.SByte");
			builtInTypes[ 3] = new BuiltInType("char", "System.Char");
			builtInTypes[ 4] = new BuiltInType("decimal", "System.Decimal");
			builtInTypes[ 5] = new BuiltInType("double", "System.Double");
			builtInTypes[ 6] = new BuiltInType("float", "System.Single");
			builtInTypes[ 7] = new BuiltInType("int", "System.Int32");
			builtInTypes[ 8] = new BuiltInType("uint", "System.UInt32");
			builtInTypes[ 9] = new BuiltInType("long", "System.Int64");
			builtInTypes[10] = new BuiltInType("ulong", "System.UInt64");
			builtInTypes[11] = new BuiltInType("object", "System.Object");
			builtInTypes[12] = new BuiltInType("short", "System.Int16");
			builtInTypes[13] = new BuiltInType("ushort", "System.UInt16");
			builtInTypes[14] = new BuiltInType("string", "System.String");

			foreach (BuiltInType type in builtInTypes) {
				if (typeName == type.Name)
					return type.FullName;
				// Requiring "[" or "&" right after the keyword keeps names that merely start with
				// a keyword, such as "integer", from matching.
				if (typeName.StartsWith(type.Name + "["))
					return type.FullName + typeName.Substring(type.Name.Length);
				if (typeName.StartsWith(type.Name + "&"))
					return type.FullName + typeName.Substring(type.Name.Length);
			}
			return typeName;
		}
		
		/// <summary>
		/// Maps the ten Basic keywords and turns array parentheses into brackets, e.g. "Integer()"
		/// becomes "System.Int32[]" and "Integer(,)" becomes "System.Int32[,]".
		/// </summary>
		static string expandVisualBasicType(string typeName) {
			BuiltInType[] builtInTypes = new BuiltInType[10];
			builtInTypes[ 0] = new BuiltInType("Integer", "System.Int32");
			builtInTypes[ 1] = new BuiltInType("Boolean", "System.Boolean");
			builtInTypes[ 2] = new BuiltInType("Byte", "System.Byte");
			builtInTypes[ 3] = new BuiltInType("Char", "System.Char");
			builtInTypes[ 4] = new BuiltInType("Decimal", "System.Decimal");
			builtInTypes[ 5] = new BuiltInType("Double", "System.Double");
			builtInTypes[ 6] = new BuiltInType("Single", "System.Single");
			builtInTypes[ 7] = new BuiltInType("Long", "System.Int64");
			builtInTypes[ 8] = new BuiltInType("Object", "System.Object");
			builtInTypes[ 9] = new BuiltInType("String", "System.String");

			foreach (BuiltInType type in builtInTypes) {
				if (typeName == type.Name)
					return type.FullName;
				if (typeName.StartsWith(type.Name + "("))
					return type.FullName + typeName.Substring(type.Name.Length).Replace("(", "[").Replace(")", "]");
			}
			return typeName;
		}

		/// <summary>
		/// Every language goes through the same branch. "A.B.Prop.get" loses ".get", the segment
		/// after the last dot ("Prop") is taken as the property, and the result is "A.B.get_Prop".
		/// A name with no dot left, such as "Prop.get", throws.
		/// </summary>
		static string fixPropertyName(string functionName, string getOrSet, string language) {
			switch (language) {
				case "C#":
				default:
					if (functionName.EndsWith("." + getOrSet)) {
						functionName = functionName.Substring(0, functionName.Length - ("." + getOrSet).Length);
						int lastIndex = functionName.LastIndexOf('.');
						if (lastIndex == -1)
							throw new Exception("Expected a property name in '" + functionName + "'");
						string propertyName = functionName.Substring(lastIndex + 1);
						functionName = functionName.Substring(0, functionName.Length - propertyName.Length)
							+ getOrSet + "_" + propertyName;
					}
					break;
			}
			return functionName;
		}

		/// <summary>
		/// Assembly.LoadFrom throws rather than returning null when the file cannot be loaded.
		/// </summary>
		private static Assembly getAssembly(string location) {
			return Assembly.LoadFrom(location);
		}

		/// <summary>
		/// Throws instead of returning null when the type, constructor or method cannot be matched;
		/// the first candidate that passes every check is returned.
		/// </summary>
		private static MemberInfo findMember(Assembly assembly, string typePath, string methodName,
			int genericArgumentsCount, string[] argNames, string[] argTypes, bool isInstance, bool isConstructor) {

			if (isConstructor) {
				Type type = findType(assembly, typePath);
				if (type == null)
					throw new Exception("Couldn't find type or nested type in " + typePath + ", " + assembly.Location);
				BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
				// A frame without a this/Me local looks only at static constructors, one with it
				// only at instance constructors.
				flags |= isInstance ? BindingFlags.Instance : BindingFlags.Static;
				ConstructorInfo[] constructors = type.GetConstructors(flags);
				if (constructors.Length == 0)
					throw new Exception("Couldn't find class constructor for type " + type);
				foreach (ConstructorInfo constructor in constructors)
					if (matchMethodArgs(constructor, argNames, argTypes))
						return constructor;
				throw new Exception("Couldn't find constructor " + methodName + " in " + type);
			}

			{
				Type type = findType(assembly, typePath);
				if (type == null)
					throw new Exception("Couldn't find type or nested type in " + typePath + ", " + assembly.Location);
				// Methods are searched among declared static and instance members alike, since
				// isInstance is not applied here.
				MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static |
					BindingFlags.Instance | BindingFlags.DeclaredOnly);
				// A method must match the name, then the generic arity taken from the frame, then
				// the parameter names and types.
				foreach (MethodInfo method in methods) {
					if (method.Name != methodName)
						continue;
					int methodGenericArgumentsCount = getGenericArgumentsCount(method);
					if (genericArgumentsCount != methodGenericArgumentsCount)
						continue;
					if (matchMethodArgs(method, argNames, argTypes))
						return method;
				}
				throw new Exception("Couldn't find method " + methodName + " in " + type);
			}
		}

		/// <summary>
		/// Returns 0 when the method is missing from the runtime and for non-generic methods, whose
		/// argument array is empty.
		/// </summary>
		static int getGenericArgumentsCount(MethodInfo method) {
			// Use reflection and late binding to check for "GetGenericArguments"
			// on the MethodInfo.  It isn't supported in Visual Studio 2002.
			MethodInfo m = method.GetType().GetMethod("GetGenericArguments");
			if (m == null)
				return 0;
			Type[] genericArgumentTypes = (Type[])m.Invoke(method, null);
			return genericArgumentTypes.Length;
		}

		/// <summary>
		/// Strips a trailing generic argument list and counts its commas, e.g. C# "Map&lt;K,V&gt;"
		/// gives "Map" with count 2 and Basic "Map(Of K, V)" gives "Map" with count 2; a name
		/// without the closing marker is returned as is with count 0.
		/// </summary>
		static string trimGenericArguments(string methodName, string language, out int genericArgumentsCount) {
			string start, end;
			switch (language) {
				case "C#":
					start = "<";
					end = ">";
					break;
				case "Basic":
					start = "(Of ";
					end = ")";
					break;
				default:
					start = "<";
					end = ">";
					break;
			}

			if (!methodName.EndsWith(end)) {
				genericArgumentsCount = 0;
				return methodName;
			}

			int startIndex = methodName.LastIndexOf(start);
			if (startIndex == -1) {
				genericArgumentsCount = 0;
				return methodName;
			}

			string args = methodName.Substring(startIndex + start.Length,
				methodName.Length - startIndex - start.Length - end.Length);
			genericArgumentsCount = args.Split(",".ToCharArray()).Length;
			return methodName.Substring(0, startIndex);
		}

		/// <summary>
		/// Splits a type path into segments and rewrites each generic segment to backtick arity,
		/// rejoining with dots, e.g. "Ns.Outer&lt;T&gt;.Inner" becomes "Ns.Outer`1.Inner"; for
		/// Basic each segment is first cut at its last "[".
		/// </summary>
		static string fixGenericTypeName(string typeName, string language) {
			string start, end, trim;
			string[] names;
			switch (language) {
				case "C#":
					start = "<";
					end = ">";
					trim = null;
					names = splitCSharpNames(typeName);
					break;
				case "Basic":
					start = "(Of ";
					end = ")";
					trim = "[";
					names = splitVisualBasicNames(typeName);
					break;
				default:
					start = "<";
					end = ">";
					trim = null;
					names = splitCSharpNames(typeName);
					break;
			}
			string newtypeName = "";
			foreach (string name in names) {
				if (newtypeName.Length > 0)
					newtypeName += ".";
				newtypeName += reduceGenericTypeName(name, start, end, trim);
			}
			return newtypeName;
		}

		/// <summary>
		/// With an instance type, the method name is whatever follows that type and a dot in the
		/// function name, e.g. "Ns.Foo&lt;int&gt;" and "Ns.Foo&lt;int&gt;.Bar" give "Ns.Foo`1" and
		/// "Bar"; the function name must start with the instance type. Without one, the last
		/// segment is the method and the rest is the type path. The Basic branch first rebuilds the
		/// function name from its reduced type path, then cuts it by the reduced instance type's
		/// length.
		/// </summary>
		static void splitTypeAndMethod(string methodPath, string instanceTypePath, string language, out string typePath, out string methodName) {
			switch (language) {
				case "C#":
					if (instanceTypePath != null) {
						typePath = fixGenericTypeName(instanceTypePath, language);
						methodName = methodPath.Substring(instanceTypePath.Length + 1);
					}
					else {
						string[] names = splitCSharpNames(methodPath);
						typePath = String.Join(".", names, 0, names.Length - 1);
						typePath = fixGenericTypeName(typePath, language);
						methodName = names[names.Length - 1];
					}
					break;
				case "Basic":
					if (instanceTypePath != null) {
						string[] names = splitVisualBasicNames(methodPath);
						typePath = String.Join(".", names, 0, names.Length - 1);
						typePath = fixGenericTypeName(typePath, language);
						methodName = names[names.Length - 1];
						methodPath = typePath + "." + methodName;
						typePath = fixGenericTypeName(instanceTypePath, language);
						methodName = methodPath.Substring(typePath.Length + 1);
					}
					else {
						string[] names = splitVisualBasicNames(methodPath);
						typePath = String.Join(".", names, 0, names.Length - 1);
						typePath = fixGenericTypeName(typePath, language);
						methodName = names[names.Length - 1];
					}
					break;
				default:
					if (instanceTypePath != null) {
						typePath = fixGenericTypeName(instanceTypePath, language);
						methodName = methodPath.Substring(instanceTypePath.Length + 1);
					}
					else {
						string[] names = splitCSharpNames(methodPath);
						typePath = String.Join(".", names, 0, names.Length - 1);
						typePath = fixGenericTypeName(typePath, language);
						methodName = names[names.Length - 1];
					}
					break;
			}
		}

		/// <summary>
		/// Each match is a run of characters other than '.' and '&lt;', optionally followed by one
		/// &lt;...&gt; group, so dots inside the brackets do not split: "A.B&lt;C.D&gt;.E" gives
		/// "A", "B&lt;C.D&gt;", "E".
		/// </summary>
		static Regex cSharpRegex = new Regex(@"([^.<]+([<][^>]+[>])?)");
		/// <summary>
		/// Same shape with parentheses: "A.B(Of C.D).E" gives "A", "B(Of C.D)", "E".
		/// </summary>
		static Regex visualBasicRegex = new Regex(@"([^.(]+([(][^)]+[)])?)");

		/// <summary>
		/// Returns the regex matches in order as segments.
		/// </summary>
		static string[] splitCSharpNames(string classNames) {
			MatchCollection matches = cSharpRegex.Matches(classNames);
			string[] results = new string[matches.Count];
			for (int i = 0; i < matches.Count; i++)
				results[i] = matches[i].Value;
			return results;
		}

		/// <summary>
		/// Basic counterpart of splitCSharpNames using the parenthesis pattern.
		/// </summary>
		static string[] splitVisualBasicNames(string classNames) {
			MatchCollection matches = visualBasicRegex.Matches(classNames);
			string[] results = new string[matches.Count];
			for (int i = 0; i < matches.Count; i++)
				results[i] = matches[i].Value;
			return results;
		}

		/// <summary>
		/// Replaces a trailing generic list by its comma count, e.g. "Dictionary&lt;K,V&gt;"
		/// becomes "Dictionary`2"; names without the postfix, or without the prefix, come back
		/// unchanged after the optional trim.
		/// </summary>
		static string reduceGenericTypeName(string name, string prefix, string postfix, string trim) {
			if (trim != null) {
				int trimIndex = name.LastIndexOf(trim);
				if (trimIndex != -1)
					name = name.Substring(0, trimIndex);
			}
			if (name.EndsWith(postfix)) {
				int startIndex = name.LastIndexOf(prefix);
				if (startIndex == -1)
					return name;
				string args = name.Substring(startIndex + prefix.Length, name.Length - startIndex - prefix.Length - postfix.Length);
				string[] argTypes = args.Split(",".ToCharArray());
				name = name.Substring(0, startIndex);
				name = name + "`" + argTypes.Length;
			}
			return name;
		}

		/// <summary>
		/// Parameters must match in count and by name at each position. Generic parameters accept
		/// any type. Otherwise the parameter's full name must equal the argument string, or, for
		/// by-ref parameters, the element type's name. So "System.Int32&amp;" matches directly, and
		/// "System.Int32" still matches a ref int. A GetParameters failure is traced and counted as
		/// no match.
		/// </summary>
		static bool matchMethodArgs(MethodBase method, string[] argNames, string[] argTypes) {
			ParameterInfo[] p;
			try {
				p = method.GetParameters();
			} catch (Exception e) {
				Trace.WriteLine(e);
				return false;
			}
			if (p.Length != argNames.Length)
				return false;
			for (int j = 0; j<p.Length; j++) {
				// match names
				if (p[j].Name != argNames[j])
					return false;
				// match types
				System.Type parameterType = p[j].ParameterType;
				string argType = argTypes[j];
				if (isGenericParameter(parameterType))
					continue;
				// Nested type names use '+' in reflection and are rewritten with '.' so they
				// compare against dotted argument type names.
				string paramTypeName = parameterType.FullName.Replace('+', '.');
				if (paramTypeName == argType)
					continue;
				// handle byref parameters
				if (parameterType.IsByRef) {
					paramTypeName = parameterType.GetElementType().FullName.Replace('+', '.');
					if (paramTypeName == argType)
						continue;
					return false;
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns false when the runtime's Type has no IsGenericParameter property.
		/// </summary>
		static bool isGenericParameter(System.Type type) {
			// Use reflection and late binding to check for "IsGenericParameter"
			// on the Type instance.  This property isn't available in .NET 1.1
			PropertyInfo p = type.GetType().GetProperty("IsGenericParameter");
			if (p == null)
				return false;
			return (bool)p.GetValue(type, null);
		}

		/// <summary>
		/// Tries the path as given, then keeps turning the last remaining '.' into '+' to reach
		/// nested types: "Ns.Outer.Inner", then "Ns.Outer+Inner", then "Ns+Outer+Inner", then null.
		/// </summary>
		static Type findType(Assembly assembly, string typePath) {
			while (true) {
				Type type = assembly.GetType(typePath);
				if (type != null)
					return type;
				int lastIndex = typePath.LastIndexOf('.');
				if (lastIndex == -1)
					return null;
				typePath = typePath.Substring(0, lastIndex) + "+" + typePath.Substring(lastIndex + 1);
			}
		}
	}
}
