using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Collections;
using EnvDTE;
using VSLangProj;

namespace TortaTec.EnvDte
{
	internal class ProjectUtils
	{
		/// <summary>
		/// Ctor prevents construction of this class.
		/// </summary>
		private ProjectUtils() {}

			
		/// <summary>
		/// Returns the full path to the specified project's output assembly.
		/// Returns null if the assembly name could not be determined.
		/// This may happen for projects that are not loaded.
		/// </summary>
		public static string GetAssemblyPath(EnvDTE.Project project) {

			try {
				EnvDTE.ConfigurationManager configMgr = project.ConfigurationManager;
				if (configMgr == null)
					return null;
				EnvDTE.Configuration config = configMgr.ActiveConfiguration;
				if (config == null)
					return null;

				EnvDTE.Properties props = config.Properties;
				string outputPath;
				if (props != null) {
					outputPath = PropertyUtils.GetPropertyString(props, "OutputPath");
					if (outputPath == null) {
						outputPath = PropertyUtils.GetPropertyString(props, "OutputDirectory");
						if (outputPath == null)
							return null;
						outputPath = ExpandMacros(project, outputPath);
					}
				} else {
					outputPath = Path.Combine("bin", config.ConfigurationName);
				}

				string outputFileName = GetOutputFileName(project);
				if (outputFileName == null)
					return null;

				string projectDir = GetProjectDirectory(project);
				string dllName = Path.Combine(projectDir, outputPath);
				dllName = Path.Combine(dllName, outputFileName);
				return Path.GetFullPath(dllName);
			} catch (System.Runtime.InteropServices.COMException ex) {
				System.Diagnostics.Trace.WriteLine(ex);
				return null;
			}
		}
		
		/// <summary>
		/// Gets the name (path) of the specified project.
		/// </summary>
		public static string ToProjectItemName(EnvDTE.Project project) {
			string solutionName = (string) project.DTE.Solution.Properties.Item("Name").Value;

			switch (project.Kind) {
				case "{f2a71f9b-5d33-465a-a702-920d77279786}":
					return slowGetProjectItemName(project, solutionName);

				default:
					return getProjectItemName(project, solutionName);
			}
		}

		private static string slowGetProjectItemName(EnvDTE.Project project, string solutionName) {
			Solution solution = project.DTE.Solution;
			foreach (EnvDTE.Project childProject in solution) {
				string name = slowGetProjectItemName(project, solutionName, childProject);
				if (name != null)
					return name;
			}
			return null;
		}

		private static string slowGetProjectItemName(EnvDTE.Project project, string path, EnvDTE.Project childProject) {
			string fullPath = path + '\\' + toShortProjectName(childProject.Name);
			if (areSame(childProject, project))
				return fullPath;
			foreach (EnvDTE.ProjectItem subItem in childProject.ProjectItems) {
				EnvDTE.Project subChildProject = subItem.Object as EnvDTE.Project;
				if (subChildProject == null)
					continue;
				string name = slowGetProjectItemName(project, fullPath, subChildProject);
				if (name != null)
					return name;
			}
			return null;
		}
		
		/// <summary>
		/// Checks if the two Project instances are actually referring to the same project.
		/// </summary>
		private static bool areSame(EnvDTE.Project projectA, EnvDTE.Project projectB) {
			try {
				if (projectA.Kind != projectB.Kind)
					return false;
				if (projectA.Name != projectB.Name)
					return false;
				if (projectA.FileName != projectB.FileName)
					return false;
			} catch (System.Exception ex) {
				System.Diagnostics.Trace.WriteLine(ex);
				return false;
			}
			return true;
		}

		private static string getProjectItemName(EnvDTE.Project project, string solutionName) {
			string folder = "";
			while (true) {
				if (folder.Length != 0)
					folder = "\\" + folder;
				string name = project.Name;
				name = toShortProjectName(name);
				folder = name + folder;
				if (project.ParentProjectItem == null)
					break;
				project = project.ParentProjectItem.ContainingProject;
			}
			folder = solutionName + "\\" + folder;
			return folder;
		}

		private static string toShortProjectName(string projectName) {
			string pathRoot = Path.GetPathRoot(projectName);
			if (pathRoot == null || pathRoot.Length == 0)
				return projectName;
			string parentPath = Path.GetDirectoryName(projectName);
			string parentDirectoryName = Path.GetFileName(parentPath);
			return string.Format("{0}...\\{1}\\", pathRoot, parentDirectoryName);
		}

		public static bool Is32Bit(EnvDTE.Project project) {
			try {
				switch (project.ConfigurationManager.ActiveConfiguration.PlatformName) {
				case "x86":
				case ".NET":
					return true;
				default:
					return false;
				}
			} catch (System.Exception ex) {
				System.Diagnostics.Trace.WriteLine(ex);
				return false;
			}
		}
					
		/// <summary>
		/// Expands Visual Studio macros in the specified string.
		/// </summary>
		internal static string ExpandMacros(EnvDTE.Project project, string str) {

			// Try expanding some standard Visual Studio macros - I'm not sure if this
			// neccessary actually. It may be preferrable to somehow ask DTE to expand the string
			// directly but I haven't found a way of doing that yet.
			string slnPath = (string) project.DTE.Solution.Properties.Item("Path").Value;
			string dir = Path.GetDirectoryName(slnPath) + "\\";
			str = str.Replace("$(SolutionDir)", dir);

			string config = project.ConfigurationManager.ActiveConfiguration.ConfigurationName;
			str = str.Replace("$(ConfigurationName)", config);

			// Make sure there are no unexpanded macros left
			int start = str.IndexOf("$(");
			if (start != -1) {
				int end = str.IndexOf(")", start+1);
				string macro = str.Substring(start, end-start);
				throw new ApplicationException("Can't expand unknown macro '" + macro + "' in '" + str + "'");
			}

			return str;			
		}

		/// <summary>
		/// Gets the directory containing the specified project.
		/// </summary>
		public static string GetProjectDirectory(EnvDTE.Project project) {
			return  Path.GetDirectoryName(project.FullName);
		}

		/// <summary>
		/// Gets the name of the updated assembly generated by the specified project.
		/// </summary>
		public static string GetOutputFileName(EnvDTE.Project project) {
			EnvDTE.ConfigurationManager configMgr = project.ConfigurationManager;
			if (configMgr == null)
				return null;
			EnvDTE.Configuration config = configMgr.ActiveConfiguration;
			if (config == null)
				return null;
			OutputGroup outputGroup = GetOutputGroup(config.OutputGroups, "Built");
			if (outputGroup != null) {
				object[] fileURLs = (object[]) outputGroup.FileURLs;
				foreach (string fileURL in fileURLs) {
					string path = toLocalPath(fileURL);
					string fileName = Path.GetFileName(path);
					if (fileName.ToLower().EndsWith(".dll") || fileName.ToLower().EndsWith(".exe"))
						return fileName;
				}
			}
			return null;
		}

		/// <summary>
		/// Converts a file URL to a local path (eg. file:///C:/foo -> C:/foo).
		/// </summary>
		private static string toLocalPath(string fileUrl) {
			const string FILE_URL_PREFIX = "file:///";
			if (fileUrl.IndexOf(FILE_URL_PREFIX) != 0)
				throw new Exception("Expected URL to start with '" + FILE_URL_PREFIX + "'");
			return fileUrl.Substring(FILE_URL_PREFIX.Length);
		}

		/// <summary>
		/// Given an OutputGroups and a canonical group name, gets the associated OutputGroup.
		/// </summary>
		public static OutputGroup GetOutputGroup(OutputGroups groups, string canonicalName) {
			foreach (OutputGroup group in groups) {
				if (group.CanonicalName == canonicalName)
					return group;
			}
			return null;
		}

		/// <summary>
		/// Get the currently selected project, if any.
		/// </summary>
		public static EnvDTE.Project SelectedProject(DTE dte) {
			EnvDTE.Project project = null;
			foreach (SelectedItem item in dte.SelectedItems) {
				try {
					project = item.Project;
					if (project != null) {
						break;
					}
				} catch (Exception) {
				}
				try {
					EnvDTE.ProjectItem projectItem = item.ProjectItem;
					if (projectItem != null) {
						project = projectItem.ContainingProject;
						if (project != null) {
							break;
						}
					}
				} catch (Exception) {
				}
			}
			return project;
		}

		/// <summary>
		/// Return the paths to the assemblies produced by specified projects.
		/// </summary>
		public static string[] GetPathsForProjects(EnvDTE.Project[] projects) {
			ArrayList paths = new ArrayList();

			foreach (EnvDTE.Project project in projects) {
				try {
					string path = ProjectUtils.GetAssemblyPath(project);
					if (File.Exists(path) && ProjectUtils.IsAssembly(path)) {
						paths.Add(path);
					}
				} catch (Exception ex) {
					Debug.WriteLine(ex);
				}
			}

			return (string[]) paths.ToArray(typeof(string));
		}

		/// <summary>
		/// Checks to see if an assembly exists at the given path.
		/// </summary>
		public static bool IsAssembly(string path) {
			try {
				AssemblyName name = AssemblyName.GetAssemblyName(path);
				if (name == null)
					return false;
				return true;
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Finds all projects in the specified solution.
		/// </summary>
		public static EnvDTE.Project[] FindProjectsInSolution(EnvDTE.Solution solution) {
			ProjectVisitor visitor = new ProjectVisitor();
			ProjectCollector collector = new ProjectCollector();
			visitor.ProjectVisited += new ProjectVisitedEventHandler(collector.ProjectVisited);
			visitor.VisitSolution(solution);
			return collector.Projects;
		}

		/// <summary>
		/// Finds all the selected projects in a selection.
		/// </summary>
		public static EnvDTE.Project[] FindSelectedProjects(SelectedItems selectedItems) {
			ProjectVisitor visitor = new ProjectVisitor();
			ProjectCollector collector = new ProjectCollector();
			visitor.ProjectVisited += new ProjectVisitedEventHandler(collector.ProjectVisited);
			visitor.VisitSelectedItems(selectedItems);
			return collector.Projects;
		}

		/// <summary>
		/// Visits all projects and build a list of them.
		/// </summary>
		class ProjectCollector {
			ArrayList projectList = new ArrayList();

			/// <summary>
			/// The event handler to pass to ProjectVisitor.ProjectVisited.
			/// </summary>
			public void ProjectVisited(EnvDTE.Project project) {
				projectList.Add(project);
			}

			/// <summary>
			/// Returns the collected projects.
			/// </summary>
			public EnvDTE.Project[] Projects {
				get {
					EnvDTE.Project[] projects = new EnvDTE.Project[projectList.Count];
					for (int i = 0; i < projects.Length; i++)
						projects[i] = (EnvDTE.Project) projectList[i];
					return projects;
				}
			}
		}

		/// <summary>
		/// Recursively visits all projects in a solution.
		/// </summary>
		class ProjectVisitor {
			/// <summary>
			/// The project kind of a solution folder.
			/// </summary>
			const string PROJECT_KIND_SOLUTION_FOLDER = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";

			/// <summary>
			/// The handlers of the ProjectVisited event.
			/// </summary>
			ProjectVisitedEventHandler projectVisited;

			/// <summary>
			/// Visits all projects in a solution.
			/// </summary>
			public void VisitSolution(EnvDTE.Solution solution) {
				EnvDTE.Projects projects = solution.Projects;
				int count = projects.Count;
				for (int i = 0; i < count; i ++) {
					try {
						EnvDTE.Project project = projects.Item(i + 1);
						VisitProject(project);
					} catch (Exception ex) {
						Trace.WriteLine(ex);
					}
				}
			}

			/// <summary>
			/// Visits all the selected projects.
			/// </summary>
			public void VisitSelectedItems(SelectedItems selectedItems) {
				foreach (SelectedItem selectedItem in selectedItems) {
					VisitSelectedItem(selectedItem);
				}
			}

			/// <summary>
			/// Visits a selected project (if it is one).
			/// </summary>
			public void VisitSelectedItem(SelectedItem selectedItem) {
				EnvDTE.Project project = selectedItem.Project;
				if (project != null)
					VisitProject(project);
			}

			/// <summary>
			/// Visits a project and its sub-projects.
			/// </summary>
			public void VisitProject(EnvDTE.Project project) {
				string kind = project.Kind;
				if (kind != PROJECT_KIND_SOLUTION_FOLDER) {
					OnProjectVisited(project);
				} else {
					VisitProjectItems(project.ProjectItems);
				}
			}

			/// <summary>
			/// Recursively visits the sub-projects within a project.
			/// </summary>
			public void VisitProjectItems(EnvDTE.ProjectItems projectItems) {
				foreach (EnvDTE.ProjectItem projectItem in projectItems) {
					VisitProjectItem(projectItem);
				}
			}

			/// <summary>
			/// Recursively visits the sub-projects within a project item.
			/// </summary>
			public void VisitProjectItem(EnvDTE.ProjectItem projectItem) {
				EnvDTE.Project project = projectItem.Object as EnvDTE.Project;
				if (project != null)
					VisitProject(project);
			}

			/// <summary>
			/// Fires the ProjectVisited event.
			/// </summary>
			protected void OnProjectVisited(EnvDTE.Project project) {
				if (projectVisited != null)
					projectVisited(project);
			}

			/// <summary>
			/// Custom event accessor for the ProjectVisited event.
			/// </summary>
			public event ProjectVisitedEventHandler ProjectVisited {
				[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
				add { projectVisited += value; }
				[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
				remove { projectVisited -= value; }
			}
		}

		/// <summary>
		/// Delegate for the ProjectVisited event.
		/// </summary>
		private delegate void ProjectVisitedEventHandler(EnvDTE.Project project);
	}
}
