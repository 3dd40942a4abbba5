using System;
using System.Reflection;
using AlneRio.AdHoc.TestRunner;

namespace TortaTec.Xml.Documentation
{
    /// <summary>
    /// Provides utility methods for working with reflection's <see
    /// cref="MemberInfo"/> class.
    /// </summary>
    public sealed class MemberInfoUtilities
    {
        private MemberInfoUtilities()
        {
        }

        /// <summary>
        /// Gets the XML documentation name for member.
        /// </summary>
        /// <param name="member">
        /// The member to work with. Must be a valid type, method, field, property, or event.
        /// </param>
        /// <example>
        /// For the constructor in the class MyDomain.MyClass(bool flag) the
        /// XML documentation name - excluding the leading '<c>M:</c>' - is
        /// '<c>MyDomain.MyClass.#ctor(System.Boolean)</c>'.
        /// </example>
        /// <returns>
        /// The XML documentation name for <paramref name="member"/>.
        /// </returns>
        /// <remarks>
        /// Obtaining the correct XML name is needed if you wish to obtain documentation
        /// for the member.
        /// </remarks>
        public static string GetNameForMember(MemberInfo member)
        {
            char memberPrefix = getMemberPrefix(member);
            string memberFullName = getMemberFullName(member);

            return memberPrefix + ":" + memberFullName;
        }

        private static char getMemberPrefix(MemberInfo member)
        {
            if (member is MethodBase)
            {
                return 'M';
            }
            if (member is PropertyInfo)
            {
                return 'P';
            }
            if (member is EventInfo)
            {
                return 'E';
            }
            if (member is FieldInfo)
            {
                return 'F';
            }
            if (member is Type)
            {
                return 'T';
            }

            throw new Exception("Unknown member type " + member.GetType().FullName);
        }

        private static string getMemberFullName(MemberInfo member)
        {
            if (member is Type)
            {
                Type type = member as Type;
                return getTypeFullName(type);
            }

            if (member is MethodBase)
            {
                MethodBase method = member as MethodBase;
                string name;
                if (method.ReflectedType != null)
                {
                    name = getTypeFullName(method.ReflectedType);
                }
                else
                {
                    // For some reason, global functions don't have a ReflectedType
                    name = "<Module>";
                }
                Type[] genericArguments = getGenericArguments(method);
                name += "." + getMemberName(method);
                if (genericArguments != null && genericArguments.Length > 0)
                {
                    name += "``" + genericArguments.Length;
                }
                name += getParameters(method.GetParameters());
                if (method is MethodInfo)
                {
                    MethodInfo methodInfo = method as MethodInfo;
                    if (isCast(methodInfo))
                    {
                        name += '~' + getTypeFullName(methodInfo.ReturnType);
                    }
                }
                return name;
            }

            if (member is PropertyInfo)
            {
                PropertyInfo property = member as PropertyInfo;
                return getTypeFullName(property.ReflectedType) + "." + getMemberName(property) +
                    getParameters(property.GetIndexParameters());
            }

            return getTypeFullName(member.ReflectedType) + "." + getMemberName(member);
        }

        private static Type[] getGenericArguments(MethodBase method)
        {
            if (method is ConstructorInfo)
            {
                return null;
            }
            else
            {
                Type[] arguments = method.GetGenericArguments();
                if (arguments.Length == 0)
                {
                    return null;
                }
                else
                {
                    return arguments;
                }
            }
        }

        private static bool isCast(MethodInfo method)
        {
            return method.IsSpecialName &&
                (method.Name == "op_Explicit" || method.Name == "op_Implicit");
        }

        private static string getMemberName(MemberInfo member)
        {
            return member.Name.Replace('.', '#');
        }

        private static string getParameters(ParameterInfo[] parameters)
        {
            string name = string.Empty;
            foreach (ParameterInfo parameter in parameters)
            {
                if (name == string.Empty)
                {
                    name += "(";
                }
                else
                {
                    name += ",";
                }
                name += getTypeFullName(parameter.ParameterType);
            }
            if (name != string.Empty)
            {
                name += ")";
            }

            return name;
        }

        private static string getTypeFullName(Type type)
        {
            if (type.IsArray)
            {
                // Arrays use brackets. E.g. 'string[]'.
                string name = getTypeFullName(type.GetElementType());
                name += '[';
                int rank = type.GetArrayRank();
                if (rank > 1)
                {
                    for (int j = 0; j < rank; j++)
                    {
                        if (!name.EndsWith("["))
                        {
                            name += ',';
                        }
                        name += "0"; // lower bound of zero
                        name += ':';
                    }
                }
                name += ']';
                return name;
            }

            string parameterName = findGenericParameterName(type);
            if (parameterName != null)
            {
                return parameterName;
            }
            string typeFullName = getFullName(type);
            typeFullName = fixupChars(typeFullName);

            return typeFullName;
        }

        private static string getFullName(Type type)
        {
            string name = type.FullName;
            if (name == null)
            {
                name = type.Namespace;
                if (name != null) name += ".";
                name += type.Name;
            }

            int backtickIndex = name.IndexOf("`");
            if (backtickIndex == -1) return name;
            if (isGenericTypeDefinition(type))
            {
                return name;
            }
            name = name.Substring(0, backtickIndex);
            name += "{";
            Type[] genericArguments = getGenericArguments(type);
            foreach (Type genericArgumentType in genericArguments)
            {
                if (!name.EndsWith("{")) name += ",";
                name += getTypeFullName(genericArgumentType);
            }
            name += "}";
            return name;
        }

        private static bool isGenericTypeDefinition(Type type)
        {
            return type.IsGenericTypeDefinition;
        }

        private static Type[] getGenericArguments(Type type)
        {
            return type.GetGenericArguments();
        }

        private static string fixupChars(string fullName)
        {
            fullName = fullName.Replace('+', '.'); // '+' used for nested types
            fullName = fullName.Replace('&', '@'); // For ByRef things

            return fullName;
        }

        private static string findGenericParameterName(Type type)
        {
            if (!type.IsGenericParameter)
            {
                return null;
            }

            int position = type.GenericParameterPosition;
            MethodBase method = type.DeclaringMethod;
            if (method != null)
            {
                return "``" + position;
            }
            else
            {
                return "`" + position;
            }
        }

        /// <summary>
        /// Finds the member info.
        /// </summary>
        /// <param name="assembly">
        /// Te assembly to search in.
        /// </param>
        /// <param name="cref">
        /// The XML documentation name - excluding the 2 letter prefix.
        /// </param>
        /// <returns>
        /// If found, returns the correct MemberInfo for the cref.
        /// If not found, throws an Exception.
        /// </returns>
        public static MemberInfo FindMemberInfo(Assembly assembly, string cref)
        {
            XmlName name = XmlDocumentationUtilities.ParseXmlName(cref);

            switch (name.TypeCode)
            {
                case 'N':
                    throw new Exception("No MemberInfo for Namespace ('" + cref + "') type code");
                case '!':
                    throw new Exception("No MemberInfo for Error ('" + cref + "') type code");
                case 'T':
                    Type type = FindType(assembly, name.TypeName);
                    if (IsModuleSpecialName(name.TypeName))
                    {
                        throw new Exception("No MemberInfo for Module ('" + cref + "')");
                    }
                    if (type == null)
                    {
                        throw new Exception("Couldn't find type with name '" + name.TypeName + "'");
                    }
                    return type;
                default:
                    MemberInfo[] memberInfos;
                    if (IsModuleSpecialName(name.TypeName))
                    {
                        Module module = assembly.GetModules()[0];
                        memberInfos = module.GetMethods();
                    }
                    else
                    {
                        Type declaringType = FindType(assembly, name.TypeName);
                        if (declaringType == null)
                        {
                            throw new Exception("Couldn't find declaring type with name '" + name.TypeName + "'");
                        }
                        memberInfos = FindPossibleMembers(declaringType, name.TypeCode, name.MemberName);
                    }

                    foreach (MemberInfo memberInfo in memberInfos)
                    {
                        string memberCRef = GetNameForMember(memberInfo);
                        if (memberCRef == cref)
                        {
                            return memberInfo;
                        }
                    }

                    throw new Exception("Couldn't find member with name '" + name.MemberName +
                        "' and XML name '" + cref + "'");
            }
        }

        private static MemberInfo[] FindPossibleMembers(Type declaringType, char typeCode,
            string memberName)
        {
            // We can't have the '``n' suffix for parameters
            int backQuoteIndex;
            if (typeCode == 'M')
            {
                backQuoteIndex = memberName.LastIndexOf("``");
                if (backQuoteIndex != -1)
                {
                    memberName = memberName.Substring(0, backQuoteIndex);
                }
            }

            // BindingFlags that return both private and public members
            BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.NonPublic |
                                        BindingFlags.Static | BindingFlags.Instance;
            MemberTypes memberTypes = getMemberTypes(typeCode);

            // It happens that you can invoke GetMember even if memberName
            // contains periods, but it is incorrect (wrong matches for indexers)
            // thus why we invoke GetMembers.
            if (memberName.IndexOf('.', 1) == -1)
            {
                return declaringType.GetMember(memberName, memberTypes, bindingFlags);
            }
            else
            {
                return declaringType.GetMembers(bindingFlags);
            }
        }

        private static MemberTypes getMemberTypes(char typeCode)
        {
            switch (typeCode) 
            {
                case 'N':
                    throw new Exception("No MemberTypes for Namespace ('N') type code");
                case '!':
                    throw new Exception("No MemberTypes for Error ('!') type code");
                case 'T':
                    return MemberTypes.TypeInfo | MemberTypes.NestedType;
                case 'P':
                    return MemberTypes.Property;
                case 'M':
                    return MemberTypes.Constructor | MemberTypes.Method;
                case 'F':
                    return MemberTypes.Field;
                case 'E':
                    return MemberTypes.Event;
                default:
                    throw new Exception("Unknown type code '" + typeCode + "'");
            }
        }

        private static bool IsModuleSpecialName(string typeName)
        {
            return typeName == "<Module>";
        }

        /// <summary>
        /// Find a type in an assembly.
        /// </summary>
        /// <remarks>
        /// This method is necessary since in XML documentation you can have
        /// a type name X.Y.Z, where X is a namespace, Y is a nested type,
        /// and Z is a nested type. With regular reflection, this is impossible.
        /// Each nested type must be a period, not a '+'.
        /// This method takes a form such as X.Y.Z and examines the
        /// assembly to see if it is a valid type. 
        /// If it is, the type is returned.
        /// If it is not, the last '.' is converted to a '+' and tested. For
        /// instance, X.Y.Z would be translated to X.Y+Z and tested. This
        /// is repeated until the type is found or there are no more
        /// periods. If no type is found, null is returned.
        /// </remarks>
        /// <param name="assembly">The assembly to search in.</param>
        /// <param name="typeName">
        /// The type name. This type cannot start with a 'T:' prefix.
        /// </param>
        /// <returns>
        /// If a matching type is found, it is returned. If not, null is returned.
        /// </returns>
        public static Type FindType(Assembly assembly, string typeName)
        {
            while (true)
            {
                Type type = assembly.GetType(typeName);
                if (type != null)
                {
                    return type;
                }
                int lastDotIndex = typeName.LastIndexOf('.');
                if (lastDotIndex == -1)
                {
                    return null;
                }
                else
                {
                    typeName = typeName.Substring(0, lastDotIndex) +
                        "+" + typeName.Substring(lastDotIndex + 1);
                }
            }
        }
    }
}
