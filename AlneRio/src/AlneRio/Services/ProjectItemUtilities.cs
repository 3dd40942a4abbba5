/*
 * Finds the first class declared in a project item's code model, searching nested namespaces, and
 * returns its documentation name through CodeElementUtilities. It returns null when the item has
 * no code model or declares no class.
 */
using System.Collections;
using EnvDTE;
using TortaTec.Xml.Documentation;

namespace AlneRio.Services
{
	public class ProjectItemUtilities
	{
		public static string FindCrefForFirstClass(ProjectItem projectItem)
		{
			// This is a fallback measure in case the fast C# algorithm doesn't work
			// It should achieve the right result for C# and VB.NET

			FileCodeModel fileCodeModel = projectItem.FileCodeModel;
			if (fileCodeModel == null) return null;
			// Runs only after the null check, so items without a code model return before being
			// opened.
			projectItem.Open(Constants.vsViewKindPrimary);

			CodeElement codeClass = findFirstClass(fileCodeModel.CodeElements);
			if (codeClass == null) return null;

			return CodeElementUtilities.GetNameForMember(codeClass);
		}

		private static CodeElement findFirstClass(CodeElements codeElements)
		{
			IList codeClassList = new ArrayList();
			new CodeClassVisitor(codeClassList).VisitCodeElements(codeElements);

			// Classes are listed in visiting order, so index 0 is the first one met.
			if (codeClassList.Count == 0) return null;

			return (CodeElement)codeClassList[0];
		}

		private class CodeClassVisitor
		{
			private IList codeClassList;

			public CodeClassVisitor(IList codeClassList)
			{
				this.codeClassList = codeClassList;
			}

			/// <summary>
			/// Only namespaces are searched into; classes nested inside classes are never
			/// collected.
			/// </summary>
			public void VisitCodeElements(CodeElements codeElements)
			{
				foreach (CodeElement element in codeElements)
				{
					if (element is CodeNamespace)
					{
						CodeNamespace codeNamespace = (CodeNamespace) element;
						VisitCodeElements(codeNamespace.Members);
						continue;
					}

					if (element is CodeClass)
					{
						codeClassList.Add(element);
					}
				}
			}
		}
	}
}
