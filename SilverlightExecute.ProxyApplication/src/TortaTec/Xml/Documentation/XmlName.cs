/*
 * Holds the parts of a documentation cref, built by XmlDocumentationUtilities.ParseXmlName and
 * read back by BuildXmlName and FindMemberInfo. Fields are set once in the constructor and exposed
 * only through getters. For "M:Ns.C.Run(System.Int32)~System.String" the parts are 'M', "Ns.C",
 * "Run", ["System.Int32"] and "System.String".
 */
using System;

namespace TortaTec.Xml.Documentation
{
    /// <summary>
    /// Parts of an XmlDocumentation key.
    /// </summary>
    /// <remarks>
    /// This is used to help find a member
    /// in a IDocumentationSource object.
    /// </remarks>
    public class XmlName
    {
        /// <summary>
        /// The prefix character before the colon, such as 'T', 'M' or 'N'; ParseXmlName stores
        /// whatever character comes first.
        /// </summary>
        private char typeCode;
        private string typeName;
        /// <summary>
        /// Null for 'T' and 'N' names; any '#' from the cref has already been turned back into '.'.
        /// </summary>
        private string memberName;
        /// <summary>
        /// Null when the cref has no parentheses; "()" instead gives one empty string, which
        /// BuildXmlName writes back as "()".
        /// </summary>
        private string[] parameters;
        /// <summary>
        /// Null unless the cref contains '~', which carries a conversion operator's target type.
        /// </summary>
        private string returnType;

        /// <include file='../../../doc/TortaTec.Xml.Documentation/XmlName.doc.xml' 
        /// path='docs/member[@name="XmlDocumentationName.XmlDocumentationName"]/source' />
        public XmlName(
            char typeCode,
            string typeName,
            string memberName,
            string[] parameters,
            string returnType)
        {
            this.typeCode = typeCode;
            this.typeName = typeName;
            this.memberName = memberName;
            this.parameters = parameters;
            this.returnType = returnType;
        }

        /// <include file='../../../doc/TortaTec.Xml.Documentation/XmlName.doc.xml' 
        /// path='docs/member[@name="XmlDocumentationName.TypeCode"]/*' />
        public char TypeCode
        {
            get
            {
                return typeCode;
            }
        }

        /// <include file='../../../doc/TortaTec.Xml.Documentation/XmlName.doc.xml' 
        /// path='docs/member[@name="XmlDocumentationName.TypeName"]/*' />
        public string TypeName
        {
            get
            {
                return typeName;
            }
        }

        /// <include file='../../../doc/TortaTec.Xml.Documentation/XmlName.doc.xml' 
        /// path='docs/member[@name="XmlDocumentationName.MemberName"]/*' />
        public string MemberName
        {
            get
            {
                return memberName;
            }
        }

        /// <include file='../../../doc/TortaTec.Xml.Documentation/XmlName.doc.xml' 
        /// path='docs/member[@name="XmlDocumentationName.Parameters"]/*' />
        public string[] Parameters
        {
            get
            {
                // Returns the stored array itself, so a caller's changes to it show in this
                // instance.
                return parameters;
            }
        }

        /// <include file='../../../doc/TortaTec.Xml.Documentation/XmlName.doc.xml' 
        /// path='docs/member[@name="XmlDocumentationName.ReturnType"]/*' />
        public string ReturnType
        {
            get
            {
                return returnType;
            }
        }
    }
}
