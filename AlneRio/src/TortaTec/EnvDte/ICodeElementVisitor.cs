/*
 * Declares one bool Visit overload for each DTE project and code-model node kind, plus one for an
 * exception.
 */
using System;
using EnvDTE;

namespace TortaTec.EnvDte
{
	internal interface ICodeElementVisitor
	{
		bool Visit(Project project);
		bool Visit(ProjectItem projectItem);
		bool Visit(CodeNamespace codeNamespace);
		bool Visit(CodeClass codeClass);
		bool Visit(CodeInterface codeInterface);
		bool Visit(CodeFunction codeFunction);
		bool Visit(Exception e);
	}
}
