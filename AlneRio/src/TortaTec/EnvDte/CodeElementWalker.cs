/*
 * Walks a solution's code model depth first, calling the visitor at each project, project item,
 * namespace, class, interface and function. If Visit returns false at a project, item or
 * container, that node's children are skipped. Exceptions are passed to visitor.Visit(e). The walk
 * goes on past them unless that call returns false, in which case the exception is rethrown.
 */
namespace TortaTec.EnvDte {
using System;

using EnvDTE;

class CodeElementWalker {
	public static void Walk(ICodeElementVisitor visitor, Solution solution) {
		int count = solution.Count;
		for(int i = 0; i < count; ++i) {
			try {
				// Solution items are numbered from 1. A failure on one project is reported, and
				// the walk still tries the next project.
				Project project = solution.Item(i + 1);
				if(project != null) Walk(visitor, project);
			} catch(Exception e) {
				if(!visitor.Visit(e)) throw;
			}
		}
	}

	public static void Walk(ICodeElementVisitor visitor, Project project) {
		if(!visitor.Visit(project)) return;
		if(project.ProjectItems != null) Walk(visitor, project.ProjectItems);
	}

	public static void Walk(ICodeElementVisitor visitor, ProjectItems projectItems) {
		foreach(ProjectItem projectItem in projectItems) {
			try {
				Walk(visitor, projectItem);
			} catch(Exception e) {
				if(!visitor.Visit(e)) throw;
			}
		}
	}

	public static void Walk(ICodeElementVisitor visitor, ProjectItem projectItem) {
		if(!visitor.Visit(projectItem)) return;

		// The code model and the nested items have separate guards, so an item whose code model
		// throws still has its child items walked.
		try {
			if(projectItem.FileCodeModel != null) Walk(visitor, projectItem.FileCodeModel);
		} catch(Exception e) {
			if(!visitor.Visit(e)) throw;
		}

		try {
			if(projectItem.ProjectItems != null) Walk(visitor, projectItem.ProjectItems);
		} catch(Exception e) {
			if(!visitor.Visit(e)) throw;
		}
	}

	public static void Walk(ICodeElementVisitor visitor, FileCodeModel fileCodeModel) {
		Walk(visitor, fileCodeModel.CodeElements);
	}

	public static void Walk(ICodeElementVisitor visitor, CodeElements codeElements) {
		foreach(CodeElement codeElement in codeElements) {
			try {
				// Only these four element kinds are walked; any other kind gets no Visit call.
				if(codeElement is CodeClass) Walk(visitor, (CodeClass)codeElement); else
				if(codeElement is CodeInterface) Walk(visitor, (CodeInterface)codeElement); else
				if(codeElement is CodeNamespace) Walk(visitor, (CodeNamespace)codeElement); else
				if(codeElement is CodeFunction) Walk(visitor, (CodeFunction)codeElement);
			} catch(Exception e) {
				if(!visitor.Visit(e)) throw;
			}
		}
	}

	public static void Walk(ICodeElementVisitor visitor, CodeNamespace codeNamespace) {
		if(!visitor.Visit(codeNamespace)) return;
		Walk(visitor, codeNamespace.Members);
	}

	public static void Walk(ICodeElementVisitor visitor, CodeClass codeClass) {
		if(!visitor.Visit(codeClass)) return;
		Walk(visitor, codeClass.Members);
	}

	public static void Walk(ICodeElementVisitor visitor, CodeInterface codeInterface) {
		if(!visitor.Visit(codeInterface)) return;
		Walk(visitor, codeInterface.Members);
	}

	public static void Walk(ICodeElementVisitor visitor, CodeFunction codeFunction) {
		visitor.Visit(codeFunction);
	}
}
}
