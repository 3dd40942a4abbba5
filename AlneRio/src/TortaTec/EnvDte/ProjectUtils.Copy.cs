/*
 * Answers questions about Visual Studio projects through the DTE object model: where a project's
 * built assembly lies, its Solution Explorer path, whether it targets 32-bit, and which projects a
 * solution or a selection holds. GetAssemblyPath combines the active configuration's output
 * folder, with macros expanded when needed, with the file name from the "Built" output group.
 * GetPathsForProjects keeps only those paths that exist and read as assemblies. Project
 * enumeration runs a ProjectVisitor that descends through solution folders and raises
 * ProjectVisited for every other project, and a ProjectCollector turns those calls into an array.
 */
namespace TortaTec.EnvDte {
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using EnvDTE;

class ProjectUtils {
	/// <summary>
	/// The class only has static members, and the private constructor keeps it from being created.
	/// </summary>
	private ProjectUtils() {}

	/// <summary>
	/// Returns the absolute path to the project's build product.
	/// </summary>
	public static string GetAssemblyPath(Project project) {
		// Returns null when the configuration data or the output file name is missing, or when a
		// COM call fails; other exceptions, such as an unknown macro from ExpandMacros, reach the
		// caller.
		try {
			string outputGroupName = null;
			ConfigurationManager configurationManager = project.ConfigurationManager;
			if(configurationManager == null) return null;
			Configuration configuration = configurationManager.ActiveConfiguration;
			if(configuration == null) return null;
			Properties properties = configuration.Properties;
			if(properties != null) {
				// OutputPath is tried first and used as it is. Only OutputDirectory gets macro
				// expansion. With no property set at all the folder becomes bin\<configuration>,
				// e.g. bin\Debug.
				outputGroupName = PropertyUtils.GetPropertyString(properties, "OutputPath");
				if(outputGroupName == null) {
					outputGroupName = PropertyUtils.GetPropertyString(properties, "OutputDirectory");
					if(outputGroupName == null) return null;
					outputGroupName = ExpandMacros(project, outputGroupName);
				}
			} else {
				outputGroupName = Path.Combine("bin", configuration.ConfigurationName);
			}

			string outputFileName = GetOutputFileName(project);
			if(outputFileName == null) return null;

			string projectDirectory = GetProjectDirectory(project);

			// A relative folder is joined to the project directory, and GetFullPath collapses any
			// ".." parts; e.g. C:\P with bin\Debug and P.dll gives C:\P\bin\Debug\P.dll.
			string outputPath = Path.Combine(projectDirectory, outputGroupName);
			outputPath = Path.Combine(outputPath, outputFileName);

			return Path.GetFullPath(outputPath);
		} catch(System.Runtime.InteropServices.COMException e) {
			Trace.WriteLine(e);
			return null;
		}
	}

	/// <summary>
	/// Returns the probable name of the project item in the Solution Explorer.
	/// </summary>
	public static string ToProjectItemName(Project project) {
		string solutionName = (string)project.DTE.Solution.Properties.Item("Name").Value;
		// Projects of the one listed kind are found by searching the whole solution tree; every
		// other kind is named by walking up ParentProjectItem.
		switch(project.Kind) {
		case "{f2a71f9b-5d33-465a-a702-920d77279786}":
			return slowGetProjectItemName(project, solutionName);
		default:
			return getProjectItemName(project, solutionName);
		}
	}

	/// <summary>
	/// Walks the solution tree to find the project.
	/// </summary>
	/// <param name="project">The project to locate.</param>
	/// <param name="solutionName">The solution name.</param>
	/// <returns>The project item name for the project.</returns>
	static string slowGetProjectItemName(Project project, string solutionName) {
		// Tries each top-level project in turn and returns the first match's path, or null when no
		// project in the tree matches.
		foreach(Project childProject in project.DTE.Solution) {
			string result = slowGetProjectItemName(project, solutionName, childProject);
			if(result != null) return result;
		}
		return null;
	}

	static string slowGetProjectItemName(Project project, string path, Project childProject) {
		// The path is extended before the match test, so the matching project's own name ends the
		// result, e.g. Sln\Folder\Proj.
		string fullPath = path + '\\' + toShortProjectName(childProject.Name);
		if(areSame(childProject, project)) return fullPath;

		// Look for child projects
		foreach(ProjectItem projectItem in childProject.ProjectItems) {
			// Only items whose Object is a Project are searched further.
			if(!(projectItem.Object is Project)) continue;
			Project subProject = (Project)projectItem.Object;
			string result = slowGetProjectItemName(project, fullPath, subProject);
			if(result != null) return result;
		}

		return null;
	}

	/// <summary>
	/// Two projects count as the same when Kind, Name and FileName all match; any exception while
	/// reading those properties means they differ.
	/// </summary>
	static bool areSame(Project projectA, Project projectB) {
		try {
			if(projectA.Kind != projectB.Kind) return false;
			if(projectA.Name != projectB.Name) return false;
			if(projectA.FileName != projectB.FileName) return false;
		} catch(Exception e) {
			Trace.WriteLine(e);
			return false;
		}
		return true;
	}

	/// <summary>
	/// Follows the trail of ParentProjectItem's in order to build
	/// up the full name of a given project item that has the form
	/// 'Soultion\Folder\Project'.
	/// </summary>
	static string getProjectItemName(Project project, string solutionName) {
		// Names are prepended level by level: Proj under folder F builds "Proj", then "F\Proj",
		// and finally "Sln\F\Proj" once the solution name is added.
		string projectItem = "";

		for(Project eachProject = project;;) {
			if(projectItem.Length != 0) projectItem = "\\" + projectItem;
			string projectName = eachProject.Name;

			projectName = toShortProjectName(projectName);
			projectItem = projectName + projectItem;

			// A project with no ParentProjectItem is top-level and ends the walk.
			if(eachProject.ParentProjectItem == null) {
				// reached top
				break;
			}

			eachProject = eachProject.ParentProjectItem.ContainingProject;
		}
		projectItem = solutionName + "\\" + projectItem;
		return projectItem;
	}

	/// <summary>
	/// Returns a shortened version of the project name
	/// e.g. C:\X\Y\Project.csproj is replaced with C:\...\Y\.
	/// Names without a path root are returned unchanged.
	/// </summary>
	static string toShortProjectName(string projectName) {
		string pathRoot = Path.GetPathRoot(projectName);
		if(pathRoot == null || pathRoot.Length == 0) return projectName;
		string directoryName = Path.GetDirectoryName(projectName);
		string fileName = Path.GetFileName(directoryName);
		return String.Format("{0}...\\{1}\\", pathRoot, fileName);
	}

	/// <summary>
	/// Returns true if the project has been configured to be 32-bit.
	/// </summary>
	public static bool Is32Bit(Project project) {
		try {
			// Only the platform names "x86" and ".NET" count as 32-bit; any other name, or a
			// failure reading the configuration, gives false.
			string platformName = project.ConfigurationManager.ActiveConfiguration.PlatformName;
			switch(platformName) {
			case "x86":
			case ".NET":
				return true;
			}
			return false;
		} catch(Exception e) {
			Trace.WriteLine(e);
			return false;
		}
	}

	/// <summary>
	/// Expands $(ConfigurationName) and $(SolutionDir) in the string.
	/// </summary>
	internal static string ExpandMacros(Project project, string str) {
		// The solution directory gets a trailing backslash, so "$(SolutionDir)out" becomes
		// "C:\Sln\out".
		string fullPath = (string)project.DTE.Solution.Properties.Item("Path").Value;
		string slnDir = Path.GetDirectoryName(fullPath) + "\\";
		str = str.Replace("$(SolutionDir)", slnDir);

		string configName = project.ConfigurationManager.ActiveConfiguration.ConfigurationName;
		str = str.Replace("$(ConfigurationName)", configName);

		// Any "$(" left after the two replacements throws; the message quotes from "$(" up to but
		// not including ")", e.g. "$(OutDir" for "$(OutDir)".
		int dollarParent = str.IndexOf("$(");
		if(dollarParent != -1) {
			int closeParent = str.IndexOf(")", dollarParent + 1);
			string badMacro = str.Substring(dollarParent, closeParent - dollarParent);
			throw new ApplicationException("Can't expand unknown macro '" + badMacro + "' in '" + str + "'");
		}

		return str;
	}

	/// <summary>
	/// Returns the project directory from a project.
	/// </summary>
	public static string GetProjectDirectory(Project project) {
		return Path.GetDirectoryName(project.FullName);
	}

	/// <summary>
	/// Returns the output file name from a project.
	/// </summary>
	public static string GetOutputFileName(Project project) {
		ConfigurationManager configurationManager = project.ConfigurationManager;
		if(configurationManager == null) return null;

		Configuration configuration = configurationManager.ActiveConfiguration;
		if(configuration == null) return null;

		// Takes the first file in the Built output group whose name ends in .dll or .exe in any
		// case; null when the group or such a file is missing.
		OutputGroup outputGroup = GetOutputGroup(configuration.OutputGroups, "Built");
		if(outputGroup != null) {
			foreach(string fileUrl in (Array)outputGroup.FileURLs) {
				string localPath = toLocalPath(fileUrl);
				string fileName = Path.GetFileName(localPath);
				if(fileName.ToLower().EndsWith(".dll") || fileName.ToLower().EndsWith(".exe"))
					return fileName;
			}
		}

		return null;
	}

	private static string toLocalPath(string fileUrl) {
		string localFilePrefix = "file:///";
		if(fileUrl.IndexOf(localFilePrefix) != 0)
			throw new Exception("Expected URL to start with '" + localFilePrefix + "'");
		return fileUrl.Substring(localFilePrefix.Length);
	}

	/// <summary>
	/// Returns the <c>OutputGroup</c> with the specified canonical name.
	/// </summary>
	public static OutputGroup GetOutputGroup(OutputGroups groups, string canonicalName) {
		foreach(OutputGroup outputGroup in groups) {
			if(outputGroup.CanonicalName == canonicalName) return outputGroup;
		}
		return null;
	}

	/// <summary>
	/// Returns the currently selected project or null if not applicable.
	/// </summary>
	public static Project SelectedProject(DTE dte) {
		Project project = null;
		// For each selected item, tries its own Project and then the project that contains its
		// ProjectItem; errors from either property are ignored. Null when no item yields a
		// project.
		foreach(SelectedItem selectedItem in dte.SelectedItems) {
			try {
				project = selectedItem.Project;
				if(project != null) break;
			} catch {}
			try {
				ProjectItem projectItem = selectedItem.ProjectItem;
				if(projectItem != null) {
					project = projectItem.ContainingProject;
					if(project != null) break;
				}
			} catch {}
		}
		return project;
	}

	public static string[] GetPathsForProjects(Project[] projects) {
		ArrayList assemblyList = new ArrayList();
		// Projects whose path is null, missing or not an assembly are left out; an exception is
		// logged to Debug and skips only that project.
		foreach(Project project in projects) {
			try {
				string assemblyPath = GetAssemblyPath(project);
				if(File.Exists(assemblyPath) && IsAssembly(assemblyPath))
					assemblyList.Add(assemblyPath);
			} catch(Exception e) {
				Debug.WriteLine(e);
				continue;
			}
		}
		return (string[])assemblyList.ToArray(typeof(string));
	}

	/// <summary>
	/// Returns true if the path refers to an Assembly.
	/// </summary>
	public static bool IsAssembly(string path) {
		try {
			// GetAssemblyName reads the file's metadata without loading it into the application
			// domain, and its exception for a non-assembly becomes false.
			AssemblyName assemblyName = AssemblyName.GetAssemblyName(path);
			if(assemblyName == null) return false;
			return true;
		} catch(Exception) {
			return false;
		}
	}

	/// <summary>
	/// Collects the solution's projects in visiting order, with those inside solution folders
	/// included.
	/// </summary>
	public static Project[] FindProjectsInSolution(Solution solution) {
		ProjectVisitor visitor = new ProjectVisitor();
		ProjectCollector collector = new ProjectCollector();

		visitor.ProjectVisited += new ProjectVisitedEventHandler(collector.ProjectVisited);
		visitor.VisitSolution(solution);

		return collector.Projects;
	}

	/// <summary>
	/// Only selected items that are projects count; a selected solution folder adds the projects
	/// inside it.
	/// </summary>
	public static Project[] FindSelectedProjects(SelectedItems selectedItems) {
		ProjectVisitor visitor = new ProjectVisitor();
		ProjectCollector collector = new ProjectCollector();

		visitor.ProjectVisited += new ProjectVisitedEventHandler(collector.ProjectVisited);
		visitor.VisitSelectedItems(selectedItems);

		return collector.Projects;
	}

	private delegate void ProjectVisitedEventHandler(Project project);

	/// <summary>
	/// Keeps projects in the order the visitor raises them, with duplicates included.
	/// </summary>
	private class ProjectCollector {
		public void ProjectVisited(Project project) {
			projectList.Add(project);
		}

		/// <summary>
		/// Each read copies the list into a new typed array.
		/// </summary>
		public Project[] Projects {
			get {
				Project[] array = new Project[projectList.Count];
				for(int i = 0; i < array.Length; i++)
					array[i] = (Project)this.projectList[i];
				return array;
			}
		}

		private ArrayList projectList = new ArrayList();
	}

	private class ProjectVisitor {
		/// <summary>
		/// Projects of this kind are not reported; their items are searched for nested projects
		/// instead.
		/// </summary>
		private const string PROJECT_KIND_SOLUTION_FOLDER = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";

		public void VisitSolution(Solution solution) {
			Projects projects = solution.Projects;
			int n = projects.Count;
			// Projects.Item is 1-based, hence i + 1; a failure on one project is traced and the
			// remaining projects are still visited.
			for(int i = 0; i < n; i++) {
				try {
					Project project = projects.Item(i + 1);
					VisitProject(project);
				} catch(Exception e) {
					Trace.WriteLine(e);
				}
			}
		}

		public void VisitSelectedItems(SelectedItems selectedItems) {
			foreach(SelectedItem selectedItem in selectedItems)
				VisitSelectedItem(selectedItem);
		}

		public void VisitSelectedItem(SelectedItem selectedItem) {
			// Items with no Project, such as files, are skipped.
			Project project = selectedItem.Project;
			if(project != null) VisitProject(project);
		}

		public void VisitProject(Project project) {
			// Nested solution folders recurse through VisitProjectItems, so projects at any folder
			// depth are reached.
			if(project.Kind != PROJECT_KIND_SOLUTION_FOLDER) {
				OnProjectVisited(project);
			} else {
				VisitProjectItems(project.ProjectItems);
			}
		}

		public void VisitProjectItems(ProjectItems projectItems) {
			foreach(ProjectItem projectItem in projectItems)
				VisitProjectItem(projectItem);
		}

		public void VisitProjectItem(ProjectItem projectItem) {
			// Items whose Object is not a Project, such as files in the folder, are ignored.
			Project project = projectItem.Object as Project;
			if(project != null) VisitProject(project);
		}

		protected void OnProjectVisited(Project project) {
			// With no subscriber attached, a visit reports nothing.
			if(this.ProjectVisited != null)
				this.ProjectVisited(project);
		}

		public event ProjectVisitedEventHandler ProjectVisited;
	}
}
}
