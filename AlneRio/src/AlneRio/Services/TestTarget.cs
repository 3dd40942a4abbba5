/*
 * Describes what to test as one of three sources: a whole project, a project item with a cref, or
 * a code element with a cref. It resolves the owning project to get the built assembly path or a
 * browse URL. Each public constructor sets only one of the three sources, and GetParentProject
 * checks them in the order project, project item, code element.
 */
using System;
using System.Diagnostics;
using EnvDTE;
using TortaTec.EnvDte;

namespace AlneRio.Services {
 public class TestTarget {
  private EnvDTE.Project project;
  private EnvDTE.ProjectItem projectItem;
  private EnvDTE.CodeElement codeElement;
  private string cref;

  private TestTarget() {}
  public TestTarget(EnvDTE.Project project) {
   this.project = project;
  }
  public TestTarget(EnvDTE.ProjectItem projectItem, string cref) {
   this.projectItem = projectItem;
   this.cref = cref;
  }
  public TestTarget(EnvDTE.CodeElement codeElement, string cref) {
   this.codeElement = codeElement;
   this.cref = cref;
  }
  public EnvDTE.Project Project {
   get { return project; }
  }
  public EnvDTE.ProjectItem ProjectItem {
   get { return projectItem; }
  }
  public EnvDTE.CodeElement CodeElement {
   get { return codeElement; }
  }
  public string Cref {
   get { return cref; }
  }
  /// <summary>
  /// Throws ApplicationException when no parent project resolves. FindUrl instead turns every
  /// failure into a null result.
  /// </summary>
  public string GetAssemblyPath() {
   EnvDTE.Project parentProject = GetParentProject();
   if (parentProject == null) {
    throw new ApplicationException("Couldn't find parent project");
   }
   return ProjectUtils.GetAssemblyPath(parentProject);
  }
  public string FindUrl() {
   try {
    EnvDTE.Project parentProject = GetParentProject();
    if (parentProject == null) {
     throw new ApplicationException("Couldn't find parent project");
    }
    return findUrl(parentProject);
   } catch (Exception e) {
    Trace.WriteLine(e);
    return null;
   }
  }
  public EnvDTE.Project GetParentProject() {
   if (project != null) {
    return project;
   } else if (projectItem != null) {
    return projectItem.ContainingProject;
   } else if (codeElement != null) {
    EnvDTE.ProjectItem myProjectItem = codeElement.ProjectItem;
    return myProjectItem.ContainingProject;
   } else {
    return null;
   }
  }
  private static string findUrl(EnvDTE.Project project) {
   // Projects of any other kind return null, as do projects whose BrowseURL property lookup yields
   // null.
   if (project.Kind != "{E24C65DC-7377-472b-9ABA-BC803B73C61A}") {
    return null;
   }
   EnvDTE.Property property = project.Properties.Item("BrowseURL");
   if (property == null) {
    return null;
   }
   return (string) property.Value;
  }
 }
}
