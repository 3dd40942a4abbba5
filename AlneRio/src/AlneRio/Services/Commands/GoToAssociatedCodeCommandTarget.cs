/*
 * Jumps between a source file and its test file. From the active document's name it derives
 * candidate partner names by stripping or appending test suffixes, then searches the open
 * documents and, if none match, every project in the solution. When several candidates match, they
 * are narrowed to those in the same project-relative folder as the active document, but only if at
 * least one remains. An open-document match activates only the first candidate, while every
 * solution match is opened. The status bar warns when more than one candidate remained, and
 * explains the failure when nothing matched.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Diagnostics;

using EnvDTE;    
 
namespace AlneRio.Services.Commands
{
    public class GoToAssociatedCodeCommandTarget : Component, IDTCommandTarget
    {
        /// <summary>
        /// Suffixes that mark a test file name, matched case-insensitively at the end of a name by
        /// getTargetNames and listed in this order in the not-found message. Being a public static
        /// array, any change to it alters both the matching and that message.
        /// </summary>
        public static string[] PossibleFixtureNames = new string[] { "Tests", "UnitTests", "Test", "Tester", "TestFixture", "Fixture", "Facts", "Theories", "Specs", "Spec", "Specification" };

        /// <summary>
        /// Expects an active document: Exec dereferences it without a check and relies on
        /// QueryStatus enabling the command only when one exists.
        /// </summary>
        public void Exec(string CmdName, EnvDTE.vsCommandExecOption ExecuteOption, ref object VariantIn, ref object VariantOut, ref bool handled)
        {
            handled = true;

            DTE dte = (DTE)GetService(typeof(DTE));

            Document activeDocument = dte.ActiveDocument;
            string name = Path.GetFileNameWithoutExtension(activeDocument.FullName);
            bool isTest;
            // isTest is true when the current name ends with a test suffix, and it decides which
            // not-found message is shown.
            string[] targetNames = getTargetNames(name, out isTest);

            // Only documents already open in the editor are searched here, so an open partner wins
            // over any file elsewhere in the solution.
            Document[] documents = findDocumentsByName(dte.Documents, targetNames);
            if (documents.Length > 0)
            {
                if (documents.Length > 1) 
                {
                    Document[] filteredDocuments = filterByFolder(activeDocument, documents);
                    // An empty result means no candidate shares the active file's folder, or that
                    // folder could not be worked out; keeping the unfiltered list still lets one
                    // candidate be opened.
                    if (filteredDocuments.Length > 0)
                    {
                        documents = filteredDocuments;
                    }
                }
                // Only the first candidate is brought forward, in the order of the Documents
                // collection.
                documents[0].Activate();
                if (documents.Length > 1)
                {
                    highlightStatus(dte.StatusBar, Messages.MultipleDocumentsFound());
                }
            }
            else 
            {
                // Falls back to a recursive walk of every project in the solution when no open
                // document matched.
                ProjectItem[] projectItems = findProjectItemsByName(dte.Solution, targetNames);
                if (projectItems.Length > 0)
                {
                    if (projectItems.Length > 1) 
                    {
                        ProjectItem[] filteredProjectItems = filterByFolder(activeDocument, projectItems);
                        if (filteredProjectItems.Length > 0)
                        {
                            projectItems = filteredProjectItems;
                        }
                    }
                    // Unlike the open-document path, every remaining project item is opened and
                    // its window activated in turn.
                    foreach (ProjectItem projectItem in projectItems)
                    {
                        tryOpen(projectItem);
                    }
                    if (projectItems.Length > 1)
                    {
                        highlightStatus(dte.StatusBar, Messages.MultipleDocumentsFound());
                    }
                }
                else
                {
                    StatusBar statusBar = dte.StatusBar;
                    // Clears any earlier text before the highlighted failure message is written.
                    statusBar.Clear();

                    // A test file with no match means the code under test is missing; a code file
                    // with no match means its test is missing.
                    string message = isTest 
                        ? Messages.NoAssociatedCodeFile() 
                        : Messages.NoAssociatedTestFile();
                    highlightStatus(statusBar, message);
                }
            }
        }

        /// <summary>
        /// Keeps the project items whose project-relative folder equals the active document's
        /// folder, compared with ordinal, case-sensitive equality. Returns an empty array when the
        /// active document's folder is unknown or when nothing matches.
        /// </summary>
        private static ProjectItem[] filterByFolder(Document activeDocument, ProjectItem[] projectItems)
        {
            ArrayList filteredItems = new ArrayList();

            string folder = findFolder(activeDocument.ProjectItem);
            if (folder != null)
            {
                foreach (ProjectItem projectItem in projectItems)
                {
                    string otherFolder = findFolder(projectItem);
                    if (otherFolder != null && otherFolder == folder)
                    {
                        filteredItems.Add(projectItem);
                    }
                }
            }
            
            return (ProjectItem[])filteredItems.ToArray(typeof(ProjectItem));
        }

        /// <summary>
        /// Document counterpart of the ProjectItem overload, comparing through each document's
        /// ProjectItem under the same rules.
        /// </summary>
        private static Document[] filterByFolder(Document activeDocument, Document[] documents)
        {
            ArrayList filteredDocuments = new ArrayList();

            string folder = findFolder(activeDocument.ProjectItem);
            if (folder != null)
            {
                foreach (Document document in documents)
                {
                    string otherFolder = findFolder(document.ProjectItem);
                    if (otherFolder != null && otherFolder == folder)
                    {
                        filteredDocuments.Add(document);
                    }
                }
            }

            return (Document[])filteredDocuments.ToArray(typeof(Document));
        }

        /// <summary>
        /// Given 'MyProject\MyFolder\MyFile.cs', returns 'MyFolder'.
        /// </summary>
        private static string findFolder(ProjectItem projectItem)
        {
            // Returns "" for a file in the project's root directory and the relative sub-path for
            // a file below it. For example, project C:\src\App\App.csproj with item
            // C:\src\App\Models\Order.cs gives the prefix "C:\src\App\" and the result "Models".
            // Returns null when the item lies outside the project directory or any lookup throws.
            try
            {
                string projectItemFolder = Path.GetDirectoryName(projectItem.get_FileNames(0));
                string containingProjectFolder = Path.GetDirectoryName(projectItem.ContainingProject.FullName);
                if (projectItemFolder == containingProjectFolder)
                {
                    // In root directory
                    return "";
                }                
                // Appending the separator stops a sibling directory such as C:\src\AppTests from
                // counting as inside C:\src\App.
                string prefix = containingProjectFolder + Path.DirectorySeparatorChar;
                if (projectItemFolder.StartsWith(prefix))
                {
                    return projectItemFolder.Substring(prefix.Length);
                }
                return null;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                return null;
            }
        }

        private static void highlightStatus(StatusBar statusBar, string text)
        {
            statusBar.Text = text;
            statusBar.Highlight(true);
        }

        /// <summary>
        /// Opens the item in its primary view and activates the window. A failure is only traced,
        /// so one item that cannot be opened does not stop the others.
        /// </summary>
        private static void tryOpen(ProjectItem projectItem)
        {
            try
            {
                Window window = projectItem.Open(EnvDTE.Constants.vsViewKindPrimary);                
                if (window != null)
                {
                    window.Activate();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// First, for each suffix the name ends with (ignoring case), adds the name minus that
        /// suffix and sets isTest; then adds the name plus every suffix. For example, "MyUnitTests"
        /// ends with both "Tests" and "UnitTests", giving "MyUnit" and "My", followed by eleven
        /// names from "MyUnitTestsTests" to "MyUnitTestsSpecification". A plain "Parser" yields
        /// only the eleven appended names.
        /// </summary>
        private static string[] getTargetNames(string name, out bool isTest)
        {
            ArrayList targetNames = new ArrayList();

            // First attempt matching test filename to code filename

            isTest = false;
            foreach (string fixtureName in PossibleFixtureNames)
                if (name.ToLower(CultureInfo.InvariantCulture).EndsWith(fixtureName.ToLower(CultureInfo.InvariantCulture)))
                {
                    isTest = true;
                    // The suffix length is cut from the original name, so the remaining part keeps
                    // its case.
                    string codeFileName = name.Substring(0, name.Length - fixtureName.Length);
                    targetNames.Add(codeFileName);
                }
            
            // Then attempt matching code filename to test filename
           
            foreach (string fixtureName in PossibleFixtureNames)
            {
                string testFileName = name + fixtureName;
                targetNames.Add(testFileName);
            }
            
            return (string[]) targetNames.ToArray(typeof(string));
        }

        /// <summary>
        /// Compares each open document's file name without extension, ignoring case, against every
        /// candidate. The candidates are pairwise distinct ignoring case: stripped names are
        /// shorter than the original, appended ones longer, and suffixes of equal length differ. So
        /// a document is added at most once.
        /// </summary>
        private static Document[] findDocumentsByName(Documents documents, string[] names)
        {
            ArrayList foundDocuments = new ArrayList();
            foreach (Document document in documents)
            {
                string documentName = Path.GetFileNameWithoutExtension(document.FullName);
                foreach (string name in names)
                    if (documentName.ToLower(CultureInfo.InvariantCulture).Equals(name.ToLower(CultureInfo.InvariantCulture)))
                        foundDocuments.Add(document);
            }
            return (Document[]) foundDocuments.ToArray(typeof(Document));
        }
        
        /// <summary>
        /// Items come back in the order the visitor met them, which follows the solution's project
        /// and item order.
        /// </summary>
        private static ProjectItem[] findProjectItemsByName(Solution solution, string[] names)
        {
            SearchVisitor searcher = new SearchVisitor(names);
            searcher.Visit(solution);
            return searcher.FoundProjectItems;
        }

        /// <summary>
        /// Texts that Exec writes to the status bar.
        /// </summary>
        public class Messages
        {
            public static string NoAssociatedTestFile()
            {
                // With the current suffixes this lists 'Tests', 'UnitTests', and so on, ending
                // with "or 'Specification'".
                return String.Format("Couldn't find associated test source file. Test file names must end with {0}.", join(PossibleFixtureNames));
            }

            public static string NoAssociatedCodeFile()
            {
                return String.Format("Couldn't find associated code under test source file.");
            }

            public static string MultipleDocumentsFound()
            {
                return String.Format("Multiple source files were found. If the wrong one was opened, please close it and try 'Go To Test/Code' again.");
            }

            /// <summary>
            /// Quotes each name and separates them with commas, using " or " before the last. For
            /// {"A","B","C"} the text grows to "'A'", then "'A', 'B'", and since index 2 is the
            /// last, "'A', 'B' or 'C'". A single name gives "'A'" and an empty array gives "".
            /// </summary>
            private static string join(string[] names)
            {
                string text = "";
                for (int i = 0; i < names.Length; i++)
                {
                    if (text != "") text += i < names.Length - 1 ? ", " : " or ";
                    text += "'" + names[i] + "'";
                }
                return text;
            }
        }

        /// <summary>
        /// Reporting Supported without Enabled keeps the command in place but disabled while no
        /// document is active.
        /// </summary>
        public void QueryStatus(string CmdName, EnvDTE.vsCommandStatusTextWanted NeededText, ref EnvDTE.vsCommandStatus StatusOption, ref object CommandText)
        {
            DTE dte = (DTE)GetService(typeof(DTE));
            StatusOption = dte.ActiveDocument != null
                ? vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled
                : vsCommandStatus.vsCommandStatusSupported;
        }

        /// <summary>
        /// Depth-first walk from the solution down through projects, solution folders and physical
        /// folders. It collects physical files whose name without extension matches a candidate,
        /// ignoring case.
        /// </summary>
        private class SearchVisitor
        {
            private string[] names;
            /// <summary>
            /// Accumulates matches in visit order across all Visit calls on this instance.
            /// </summary>
            private ArrayList foundProjectItemList = new ArrayList();

            public SearchVisitor(string[] names)
            {
                this.names = names;
            }

            public ProjectItem[] FoundProjectItems
            {
                get { return (ProjectItem[]) foundProjectItemList.ToArray(typeof(ProjectItem)); }
            }

            public void Visit(Solution solution)
            {
                foreach (Project project in solution)
                    Visit(project);
            }
            
            private void Visit(Project project)
            {
                Visit(project.ProjectItems);
            }

            private void Visit(ProjectItems projectItems)
            {
                // A null item collection is treated as empty.
                if (projectItems == null) return;

                foreach (ProjectItem projectItem in projectItems)
                    Visit(projectItem);
            }

            private void Visit(ProjectItem projectItem)
            {
                // Only these three kinds are handled and other kinds are ignored;
                // VisitPhysicalFile does not descend into items nested under a file.
                switch (projectItem.Kind)
                {
                    case Constants.vsProjectItemKindSolutionItems:
                        VisitSolutionItems(projectItem);
                        break;

                    case Constants.vsProjectItemKindPhysicalFolder:
                        VisitPhysicalFolder(projectItem);
                        break;

                    case Constants.vsProjectItemKindPhysicalFile:
                        VisitPhysicalFile(projectItem);
                        break;
                }
            }
            
            private void VisitPhysicalFile(ProjectItem projectItem)
            {
                // Only the item's name is compared, so its folder plays no part in the match.
                string name = Path.GetFileNameWithoutExtension(projectItem.Name);
                foreach (string testName in names)
                    if (name.ToLower(CultureInfo.InvariantCulture).Equals(testName.ToLower(CultureInfo.InvariantCulture)))
                    {
                        foundProjectItemList.Add(projectItem);
                        // Stopping at the first matching name adds each item only once.
                        break;
                    }
            }

            private void VisitPhysicalFolder(ProjectItem projectItem)
            {
                Visit(projectItem.ProjectItems);
            }

            private void VisitSolutionItems(ProjectItem projectItem)
            {
                // Items of this kind expose a nested Project through Object; anything else gives
                // null and is skipped.
                Project project = projectItem.Object as Project;
                if (project != null) Visit(project);
            }
        }
    }
}
