/*
 * Converts the user's IDE selection into TestTarget arrays. In a document this is the member at
 * the top of the selection; in Solution Explorer it is the selected files, folders, projects or
 * solution. FindTestTargets remembers the last non-null result so FindLastTestTargets can return
 * it again. Solution traversal goes through ProjectVisitor, which descends into solution folders
 * and raises ProjectVisited for other projects. ProjectCollector handles that event and adds each
 * project that has an assembly path, optionally only those set to build in the active
 * configuration.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE;
using TortaTec.EnvDte;
using TortaTec.Xml.Documentation;

namespace AlneRio.Services {
 public class TestTargetService : Component {
  private const string PROJECT_KIND_SOLUTION_FOLDER = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";

  private DTE dte;
  /// <summary>
  /// Only non-null results replace this. An empty array from Solution Explorer counts as non-null
  /// and does replace it.
  /// </summary>
  private TestTarget[] lastTargets;

  public override ISite Site {
   set {
    base.Site = value;
    if (value != null) {
     dte = (DTE) GetService(typeof(DTE));
    }
   }
   get {
    return base.Site;
   }
  }

  public TestTarget[] FindTestTargets(vsWindowType windowType) {
   TestTarget[] testTargets = findTestTargets(dte, windowType);
   if (testTargets != null) {
    lastTargets = testTargets;
   }
   return testTargets;
  }
  public TestTarget[] FindLastTestTargets() {
   return lastTargets;
  }

  private static TestTarget[] findTestTargets(DTE dte, vsWindowType windowType) {
   switch (windowType) {
    case vsWindowType.vsWindowTypeDocument:
     return findDocumentTestTargets(dte);

    // Every window type other than a document is treated as a Solution Explorer selection.
    default: //vsWindowType.vsWindowTypeSolutionExplorer
     return findSolutionExplorerTestTargets(dte);
   }
  }

  private static TestTarget[] findDocumentTestTargets(DTE dte) {
   Document document = dte.ActiveDocument;
   if (document == null) return null;
   TestTarget testTarget = findDocumentTestTarget(document);
   if (testTarget == null) return null;
   return new TestTarget[] {testTarget};
  }

  /// <summary>
  /// Returns null at the first missing piece: no text document, no project item, no selection
  /// point, or no member name. Without a FileCodeModel the name is resolved from the text point
  /// alone; otherwise it comes from the code element at that point.
  /// </summary>
  private static TestTarget findDocumentTestTarget(Document document) {
   //can't use document.Selection since it is active doc only
   TextDocument textDocument = (TextDocument) document.Object("TextDocument");
   if (textDocument == null) return null;
   ProjectItem projectItem = document.ProjectItem;
   if (projectItem == null) return null;
   TextPoint topPoint = tryGetSelectionTopPoint(textDocument);
   if (topPoint == null) return null;

   FileCodeModel fileCodeModel = projectItem.FileCodeModel;
   if (fileCodeModel == null)   {
    string cref = TextPointUtilities.GetNameForMember(projectItem, topPoint);
    if (cref == null) {
     return null;
    }
    return new TestTarget(projectItem, cref);
   }

   CodeElement codeElement = CodeElementUtilities.TryGetCodeElementAt(fileCodeModel, topPoint);
   if (codeElement == null) return null;
   string memberCref = CodeElementUtilities.GetNameForMember(codeElement);
   if (memberCref == null) {
    return null;
   }
   return new TestTarget(codeElement, memberCref);
  }

  private static TextPoint tryGetSelectionTopPoint(TextDocument textDocument) {
   try {
    // Returns null when the COM call fails, which callers treat as "no target".
    return textDocument.Selection.TopPoint;
   } catch (System.Runtime.InteropServices.COMException) {
    //happens when we try to get top point of entire file
    //A call to IVsProject.GetMkDocument on the converted project returned an error code of 0x800A0048 (Microsoft Development Environment error State unavailable)
    return null;
   }
  }

  private static TestTarget[] findSolutionExplorerTestTargets(DTE dte) {
   ArrayList list = new ArrayList();
   UIHierarchy uiHierarchy = getUIHierarchy(dte);
   object[] selectedItems = (object[]) uiHierarchy.SelectedItems;
   foreach (UIHierarchyItem uiHierarchyItem in selectedItems) {
    // A selected ProjectItem is collected here; a Project adds its own targets without the build
    // filter and skips the solution check.
    ProjectItem projectItem = uiHierarchyItem.Object as ProjectItem;
    if (projectItem != null) {
     collectProjectItem(list, projectItem);
    }
    Project project = uiHierarchyItem.Object as Project;
    if (project != null) {
     collectProjects(project, list);
     continue;
    }
    Solution solution = uiHierarchyItem.Object as Solution;
    // A node whose Object is the node itself is taken to stand for the solution and resolved
    // through dte.Solution.
    if (solution == null && uiHierarchyItem.Object == uiHierarchyItem) {
     solution = dte.Solution;
    }
    if (solution != null) {
     ProjectVisitor projectVisitor = new ProjectVisitor();
     // The collector is reached only through the event handler its constructor attaches, so it
     // needs no variable. Passing true keeps only projects set to build.
     new ProjectCollector(list, projectVisitor, true);
     projectVisitor.VisitSolution(solution);
    }
   }
   // The result can be empty but is never null.
   return (TestTarget[]) list.ToArray(typeof(TestTarget));
  }

  private static void collectProjectItem(ArrayList targetList, ProjectItem projectItem) {
   // A physical folder collapses into one namespace target when all its children share a
   // namespace. For example, crefs "T:Foo.Bar.A" and "T:Foo.Bar.B" become "N:Foo.Bar"; if any
   // child differs, the children are added individually. An empty folder adds nothing.
   if (projectItem.Kind == Constants.vsProjectItemKindPhysicalFolder) {
    ArrayList innerList = new ArrayList();
    foreach (ProjectItem childItem in projectItem.ProjectItems) {
     collectProjectItem(innerList, childItem);
    }
    string ns = consolidateTestTargetNamespace(innerList);
    if (ns != null) {
     targetList.Add(new TestTarget(projectItem, "N:" + ns));
    } else {
     targetList.AddRange(innerList);
    }
    return;
   }
   // An item that wraps a nested project contributes that project's targets.
   Project project = projectItem.Object as Project;
   if (project != null) {
    collectProjects(project, targetList);
    return;
   }
   string cref = ProjectItemUtilities.FindCrefForFirstClass(projectItem);
   if (cref != null) {
    targetList.Add(new TestTarget(projectItem, cref));
   }
  }

  /// <summary>
  /// Returns the namespace shared by every target, or null if the collection is empty or any
  /// namespace differs.
  /// </summary>
  private static string consolidateTestTargetNamespace(ICollection testTargets) {
   string previous = null;
   foreach (TestTarget testTarget in testTargets) {
    string cref = testTarget.Cref;
    string crefNamespace = getNamespaceFromCref(cref);
    if (previous == null) {
     previous = crefNamespace;
    } else if (crefNamespace != previous) {
     return null;
    }
   }
   return previous;
  }
  /// <summary>
  /// Drops the two-character prefix and the last dotted segment. For example, "T:Foo.Bar.A" has its
  /// last dot at index 9, so Substring(2, 7) gives "Foo.Bar"; "T:A" has no dot and gives "".
  /// </summary>
  private static string getNamespaceFromCref(string cref) {
   if (cref.StartsWith("N:")) {
    //a folder's target is its namespace already
    return cref.Substring(2);
   }
   int dotIndex = cref.LastIndexOf('.');
   if (dotIndex == -1) {
    //global namespace
    return "";
   } else {
    return cref.Substring(2, dotIndex-2);
   }
  }

  private static void collectProjects(Project project, ArrayList targetList) {
   ProjectVisitor projectVisitor = new ProjectVisitor();
   new ProjectCollector(targetList, projectVisitor, false);
   projectVisitor.VisitProject(project);
  }

  private static UIHierarchy getUIHierarchy(DTE dte) {
   Window window = dte.Windows.Item(Constants.vsWindowKindSolutionExplorer);
   return (UIHierarchy) window.Object;
  }

  private class ProjectCollector {
   public ProjectCollector(ArrayList targetList, ProjectVisitor visitor, bool shouldBuildOnly) {
    this.targetList = targetList;
    this.shouldBuildOnly = shouldBuildOnly;
    visitor.ProjectVisited+=new ProjectVisitedEventHandler(ProjectVisited);
   }
   private ArrayList targetList;
   private bool shouldBuildOnly;
   public void ProjectVisited(Project project) {
    // Projects without an assembly path are dropped before any build check.
    string assemblyPath = ProjectUtils.GetAssemblyPath(project);
    if (assemblyPath == null) {
     return;
    }
    if (shouldBuildOnly && !shouldBuild(project)) {
     return;
    }
    targetList.Add(new TestTarget(project));
   }
   /// <summary>
   /// Solution folders never count as buildable. Other projects are looked up by UniqueName in the
   /// active solution configuration, and any exception yields false, which leaves the project out.
   /// </summary>
   private bool shouldBuild(Project project) {
    try {
     if (project.Kind == PROJECT_KIND_SOLUTION_FOLDER) {
      return false;
     }
     string uniqueName = project.UniqueName;
     SolutionContext solutionContext = project.DTE.Solution.SolutionBuild.ActiveConfiguration.SolutionContexts.Item(uniqueName);
     return solutionContext.ShouldBuild;
    } catch (Exception e) {
     Trace.WriteLine(e);
     return false;
    }
   }
  }

  private class ProjectVisitor {
   public void VisitSolution(Solution solution) {
    int projectCount = solution.Count;
    // Solution.Item is 1-based, hence i+1. A failure on one project is traced and the loop moves
    // on to the next.
    for (int i = 0; i < projectCount; ++i) {
     try {
      Project project = solution.Item(i+1);
      if (project != null) {
       VisitProject(project);
      }
     } catch (Exception e) {
      Trace.WriteLine(e);
      continue;
     }
    }
   }
   public void VisitSelectedItems(SelectedItems selectedItems) {
    foreach (SelectedItem selectedItem in selectedItems) {
     VisitSelectedItem(selectedItem);
    }
   }
   public void VisitSelectedItem(SelectedItem selectedItem) {
    Project project = selectedItem.Project;
    if (project != null) {
     VisitProject(project);
    }
   }
   public void VisitProject(Project project) {
    // Solution folders are walked through their items, which may hold nested projects; every other
    // project raises ProjectVisited.
    if (project.Kind == PROJECT_KIND_SOLUTION_FOLDER) {
     VisitSolutionFolder(project);
    } else {
     OnProjectVisited(project);
    }
   }
   public void VisitSolutionFolder(Project project) {
    VisitProjectItems(project.ProjectItems);
   }
   public void VisitProjectItems(ProjectItems projectItems) {
    foreach (ProjectItem projectItem in projectItems) {
     VisitProjectItem(projectItem);
    }
   }
   /// <summary>
   /// Items that are not projects are ignored.
   /// </summary>
   public void VisitProjectItem(ProjectItem projectItem) {
    Project project = projectItem.Object as Project;
    if (project != null) {
     VisitProject(project);
    }
   }

   private ProjectVisitedEventHandler projectVisited;
   protected void OnProjectVisited(Project project) {
    if (projectVisited != null) projectVisited(project);
   }
   public event ProjectVisitedEventHandler ProjectVisited {
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    add { projectVisited += value; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    remove { projectVisited -= value; }
   }
  }

  private delegate void ProjectVisitedEventHandler(Project project);
 }
}
