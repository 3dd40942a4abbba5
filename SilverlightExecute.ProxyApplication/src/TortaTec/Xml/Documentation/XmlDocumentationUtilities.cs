using System;

namespace TortaTec.Xml.Documentation
{
    /// <summary>
    /// Contains utility methods for working with Xml Documentation names.
    /// </summary>
    public class XmlDocumentationUtilities
    {
        private XmlDocumentationUtilities()
        {
        }

        /// <summary>
        /// Converts an XmlName to a string used to identify the item
        /// in an Xml documentation file.
        /// </summary>
        public static string BuildXmlName(XmlName xmlName)
        {
            string text = xmlName.TypeCode + ":" + xmlName.TypeName;
            if (xmlName.MemberName != null)
            {
                text += "." + xmlName.MemberName.Replace('.', '#');
            }
            if (xmlName.Parameters != null)
            {
                text += "(";
                foreach (string parameter in xmlName.Parameters)
                {
                    if (!text.EndsWith("(")) text += ",";
                    text += parameter;
                }
                text += ")";
            }
            if (xmlName.ReturnType != null)
            {
                text += '~' + xmlName.ReturnType;
            }
            return text;
        }

        /// <summary>
        /// Parses an xml name identifier.
        /// </summary>
        /// <param name="cref">
        /// Type declaration in XML documentation reference notation.
        /// E.g., M:System.Object.Equals(System.Object,System.Object).
        /// </param>
        public static XmlName ParseXmlName(string cref)
        {
            // This is based on the C# specification:
            // Processing of XML Comments
            // http://msdn.microsoft.com/library/default.asp?url=/library/en-us/csspec/html/vclrfcsharpspec_A.asp#implicitdoc

            char typeCode = cref[0];
            string typeName = null, memberName = null;
            string[] parameters = null;
            string returnType = null;
            string xmlName = cref.Substring(2); // Remove 2 letter prefix

            switch (typeCode)
            {
                case 'N':
                    // No Member or Type - just a namespace, held in the type name
                    typeName = xmlName;
                    break;
                case 'T':
                    // Just a type - no member
                    typeName = xmlName;
                    break;
                default:
                    // A member
                    int parameterStart = xmlName.LastIndexOf('(');
                    int parameterEnd = xmlName.LastIndexOf(')');
                    if (parameterStart != -1 && parameterEnd != -1)
                    {
                        string parameterString = xmlName.Substring(parameterStart + 1,
                            parameterEnd - parameterStart - 1);
                        // Only commas outside a generic type's {} and an array's [] end a parameter:
                        // those become the '\0' that the parameters are split at.
                        char[] parameterChars = parameterString.ToCharArray();
                        int depth = 0;
                        for (int i = 0; i < parameterChars.Length; i++)
                        {
                            if (parameterChars[i] == '{' || parameterChars[i] == '[') depth++;
                            else if (parameterChars[i] == '}' || parameterChars[i] == ']') depth--;
                            else if (parameterChars[i] == ',' && depth == 0) parameterChars[i] = '\0';
                        }
                        parameters = new string(parameterChars).Split('\0');
                    }
                    else
                    {
                        parameterStart = xmlName.Length;
                    }
                    int returnTypeIndex = xmlName.LastIndexOf('~');
                    if (returnTypeIndex != -1)
                    {
                        returnType = xmlName.Substring(returnTypeIndex + 1);
                    }
                    xmlName = xmlName.Substring(0, parameterStart);
                    int lastDotIndex = xmlName.LastIndexOf('.');
                    memberName = xmlName.Substring(lastDotIndex + 1,
                        parameterStart - lastDotIndex - 1);
                    memberName = memberName.Replace('#', '.');
                    typeName = xmlName.Substring(0, lastDotIndex);
                    break;
            }

            return new XmlName(
                typeCode, typeName, memberName, parameters, returnType);
        }
    }
}
