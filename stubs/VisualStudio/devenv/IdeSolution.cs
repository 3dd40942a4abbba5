// Stand-in for Visual Studio's IDE (devenv.exe): the open solution, read from its .sln and .csproj files (plain XML,
// SDK-style or classic): projects, their items (Compile items or the SDK's default glob, folders), properties,
// the active configuration with its "Built" output group, and references (VSLangProj).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using EnvDTE;
using VSLangProj;

namespace DevEnv
{
	public class IdeSolution : Solution
	{
		public const string CSharpProjectKind = "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
		public const string SolutionFolderKind = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";

		private readonly Ide ide;
		private readonly string fileName;
		private readonly List<Project> projects = new List<Project>();
		private readonly IdeProperties properties = new IdeProperties();
		private readonly IdeSolutionBuild solutionBuild;

		/// <summary>The empty solution (none open).</summary>
		public IdeSolution(Ide ide) : this(ide, "")
		{
		}

		private IdeSolution(Ide ide, string fileName)
		{
			this.ide = ide;
			this.fileName = fileName;
			solutionBuild = new IdeSolutionBuild(ide);
			properties.Set("Name", fileName.Length == 0 ? "" : Path.GetFileNameWithoutExtension(fileName));
			properties.Set("Path", fileName);
			properties.Set("StartupProject", "");
		}

		/// <summary>Reads a .sln file and the C# projects it names.</summary>
		public static IdeSolution Open(Ide ide, string slnFile)
		{
			slnFile = Path.GetFullPath(slnFile);
			IdeSolution solution = new IdeSolution(ide, slnFile);
			Regex projectLine = new Regex("^Project\\(\"(?<kind>[^\"]*)\"\\)\\s*=\\s*\"(?<name>[^\"]*)\"\\s*,\\s*\"(?<path>[^\"]*)\"");
			foreach (string line in File.ReadAllLines(slnFile))
			{
				Match m = projectLine.Match(line);
				if (!m.Success) continue;
				string path = Path.Combine(Path.GetDirectoryName(slnFile), m.Groups["path"].Value.Replace('\\', Path.DirectorySeparatorChar));
				if (string.Equals(m.Groups["kind"].Value, "{2150E333-8FDC-42A3-9474-1A3956D46DE8}", StringComparison.OrdinalIgnoreCase)) continue;
				// Only C# projects ending in .csproj are loaded in this stub, while Visual Studio
				// also loads the solution's other project types.
				if (path.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
					solution.projects.Add(new IdeProject(ide, path, m.Groups["name"].Value));
			}
			return solution;
		}

		public IList<Project> ProjectList { get { return projects; } }
		public int Count { get { return projects.Count; } }
		public Projects Projects { get { return new IdeProjects(projects); } }
		public SolutionBuild SolutionBuild { get { return solutionBuild; } }
		public string FileName { get { return fileName; } }
		public Properties Properties { get { return properties; } }

		public Project Item(object index)
		{
			return new IdeProjects(projects).Item(index);
		}

		public IEnumerator GetEnumerator()
		{
			return projects.GetEnumerator();
		}
	}

	public class IdeProjects : Projects
	{
		private readonly List<Project> projects;

		public IdeProjects(List<Project> projects)
		{
			this.projects = projects;
		}

		public int Count { get { return projects.Count; } }

		public Project Item(object index)
		{
			if (index is int && (int) index >= 1 && (int) index <= projects.Count) return projects[(int) index - 1];
			foreach (Project project in projects)
				if (project.Name == index as string || project.UniqueName == index as string) return project;
			throw new ArgumentException("No project " + index);
		}

		public IEnumerator GetEnumerator()
		{
			return projects.GetEnumerator();
		}
	}

	/// <summary>A C# project read from its .csproj.</summary>
	public class IdeProject : Project, VSProject
	{
		private readonly Ide ide;
		private readonly string fullName;
		private readonly string name;
		private readonly IdeProperties properties = new IdeProperties();
		private readonly IdeProjectItems items;
		private readonly IdeConfiguration configuration;
		private readonly List<Reference> references = new List<Reference>();
		private readonly List<string> projectReferences = new List<string>();
		private IdeCodeModel codeModel;
		private XmlElement props;

		public IdeProject(Ide ide, string fullName, string name)
		{
			this.ide = ide;
			this.fullName = Path.GetFullPath(fullName);
			this.name = name;
			items = new IdeProjectItems(this, null);
			XmlDocument xml = new XmlDocument();
			xml.Load(this.fullName);
			XmlElement root = xml.DocumentElement;
			bool sdk = root.HasAttribute("Sdk");
			string dir = Path.GetDirectoryName(this.fullName);
			// MSBuild imports the nearest Directory.Build.props above the project first: the project's own properties win.
			for (string up = dir; up != null && props == null; up = Path.GetDirectoryName(up))
				if (File.Exists(Path.Combine(up, "Directory.Build.props")))
				{
					XmlDocument propsXml = new XmlDocument();
					propsXml.Load(Path.Combine(up, "Directory.Build.props"));
					props = propsXml.DocumentElement;
				}

			string assemblyName = property(root, "AssemblyName") ?? Path.GetFileNameWithoutExtension(fullName);
			string rootNamespace = property(root, "RootNamespace") ?? (sdk ? assemblyName : "");
			string targetFramework = property(root, "TargetFramework");
			string outputType = property(root, "OutputType") ?? "Library";
			string outputPath = property(root, "OutputPath") ?? Path.Combine("bin", "Debug");
			if (sdk && targetFramework != null && property(root, "AppendTargetFrameworkToOutputPath") != "false") outputPath = Path.Combine(outputPath, targetFramework);
			string frameworkVersion = property(root, "TargetFrameworkVersion") ?? (targetFramework != null && targetFramework.StartsWith("net") && !targetFramework.Contains(".") ? "v" + string.Join(".", targetFramework.Substring(3).ToCharArray()) : "v4.0");
			properties.Set("RootNamespace", rootNamespace);
			properties.Set("AssemblyName", assemblyName);
			// The moniker is always .NETFramework in this stub. For example, "net472" gives v4.7.2
			// here, but "net6.0" contains a dot, so it falls back to v4.0, where Visual Studio
			// reports .NETCoreApp,Version=v6.0.
			properties.Set("TargetFrameworkMoniker", ".NETFramework,Version=" + frameworkVersion);
			properties.Set("OutputType", outputType);
			properties.Set("FullPath", dir + Path.DirectorySeparatorChar);
			string outputFile = assemblyName + (outputType.EndsWith("Exe", StringComparison.OrdinalIgnoreCase) ? ".exe" : ".dll");
			// Only one configuration, "Debug", is made here, whereas Visual Studio keeps every
			// configuration the project defines, such as Release, and lets the active one change.
			configuration = new IdeConfiguration("Debug", property(root, "PlatformTarget") ?? "Any CPU", outputPath.Replace('\\', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, new Uri(Path.GetFullPath(Path.Combine(Path.Combine(dir, outputPath.Replace('\\', Path.DirectorySeparatorChar)), outputFile))).AbsoluteUri);

			List<string> files = new List<string>();
			foreach (XmlElement element in elements(root, "Compile"))
			{
				if (element.HasAttribute("Include")) files.Add(element.GetAttribute("Include"));
			}
			if (sdk && property(root, "EnableDefaultCompileItems") != "false")
			{
				foreach (string file in Directory.GetFiles(dir, "*.cs", SearchOption.AllDirectories))
				{
					string relative = file.Substring(dir.Length + 1);
					if (relative.StartsWith("bin" + Path.DirectorySeparatorChar) || relative.StartsWith("obj" + Path.DirectorySeparatorChar)) continue;
					if (!files.Contains(relative)) files.Add(relative);
				}
			}
			foreach (XmlElement element in elements(root, "Compile"))
				if (element.HasAttribute("Remove")) files.Remove(element.GetAttribute("Remove"));
			files.Sort(StringComparer.Ordinal);
			foreach (string file in files)
				items.AddFile(file.Replace('\\', Path.DirectorySeparatorChar));

			foreach (XmlElement element in elements(root, "Reference"))
			{
				string hint = null;
				foreach (XmlNode child in element.ChildNodes)
					if (child.LocalName == "HintPath") hint = Path.GetFullPath(Path.Combine(dir, child.InnerText.Replace('\\', Path.DirectorySeparatorChar)));
				references.Add(new IdeReference(element.GetAttribute("Include").Split(',')[0].Trim(), hint, null));
			}
			foreach (XmlElement element in elements(root, "ProjectReference"))
				projectReferences.Add(Path.GetFullPath(Path.Combine(dir, element.GetAttribute("Include").Replace('\\', Path.DirectorySeparatorChar))));
		}

		private string property(XmlElement root, string name)
		{
			string value = props != null && root != props ? property(props, name) : null;
			foreach (XmlElement element in elements(root, name))
				if (element.ParentNode.LocalName == "PropertyGroup") value = element.InnerText.Trim();
			return value;
		}

		private static IEnumerable<XmlElement> elements(XmlElement root, string name)
		{
			foreach (XmlNode node in root.GetElementsByTagName("*"))
				if (node.LocalName == name) yield return (XmlElement) node;
		}

		public Ide Ide { get { return ide; } }
		public string Name { get { return name; } }
		public string Kind { get { return IdeSolution.CSharpProjectKind; } }
		public string FileName { get { return fullName; } }
		public string FullName { get { return fullName; } }
		public string UniqueName
		{
			get
			{
				string solutionDir = Path.GetDirectoryName(ide.Solution.FileName) + Path.DirectorySeparatorChar;
				return fullName.StartsWith(solutionDir) ? fullName.Substring(solutionDir.Length).Replace(Path.DirectorySeparatorChar, '\\') : fullName;
			}
		}
		public object Object { get { return this; } }
		public Properties Properties { get { return properties; } }
		public ProjectItems ProjectItems { get { return items; } }
		public IdeProjectItems IdeProjectItems { get { return items; } }
		public ProjectItem ParentProjectItem { get { return null; } }
		public ConfigurationManager ConfigurationManager { get { return configuration; } }
		public CodeModel CodeModel { get { return codeModel ?? (codeModel = new IdeCodeModel(this)); } }
		public DTE DTE { get { return ide; } }

		/// <summary>VSProject.References: the assembly references, then the projects referenced (with their built assembly).</summary>
		public References References
		{
			get
			{
				List<Reference> all = new List<Reference>(references);
				foreach (string path in projectReferences)
					foreach (Project project in ((IdeSolution) ide.Solution).ProjectList)
						if (project.FullName == path) all.Add(new IdeReference(project.Name, new Uri((string) ((object[]) ((IdeConfiguration) project.ConfigurationManager.ActiveConfiguration).OutputGroup.FileURLs)[0]).LocalPath, project));
				return new IdeReferences(all);
			}
		}
	}

	public class IdeReferences : References
	{
		private readonly List<Reference> references;

		public IdeReferences(List<Reference> references)
		{
			this.references = references;
		}

		public IEnumerator GetEnumerator()
		{
			return references.GetEnumerator();
		}
	}

	public class IdeReference : Reference
	{
		public IdeReference(string name, string path, Project sourceProject)
		{
			Name = name;
			Path = path ?? "";
			SourceProject = sourceProject;
		}

		public string Name { get; private set; }
		public string Path { get; private set; }
		/// <summary>
		/// This is a fixed value in this stub, while Visual Studio reports the referenced
		/// assembly's own version.
		/// </summary>
		public string Version { get { return "0.0.0.0"; } }
		public Project SourceProject { get; private set; }
	}

	/// <summary>The one configuration of a project ("Debug"), which is also its ConfigurationManager.</summary>
	public class IdeConfiguration : ConfigurationManager, Configuration
	{
		private readonly IdeProperties properties = new IdeProperties();
		private readonly IdeOutputGroup outputGroup;
		private readonly string name;
		private readonly string platform;

		public IdeConfiguration(string name, string platform, string outputPath, string builtUrl)
		{
			this.name = name;
			this.platform = platform;
			properties.Set("OutputPath", outputPath);
			// Debug start settings: the project's own program, until an add-in points them at another.
			properties.Set("StartAction", VSLangProj.prjStartAction.prjStartActionProject);
			properties.Set("StartProgram", "");
			properties.Set("StartArguments", "");
			properties.Set("StartWorkingDirectory", "");
			properties.Set("EnableUnmanagedDebugging", false);
			outputGroup = new IdeOutputGroup("Built", builtUrl);
		}

		public Configuration ActiveConfiguration { get { return this; } }
		public string ConfigurationName { get { return name; } }
		public string PlatformName { get { return platform; } }
		public Properties Properties { get { return properties; } }
		public OutputGroups OutputGroups { get { return new IdeOutputGroups(outputGroup); } }
		public IdeOutputGroup OutputGroup { get { return outputGroup; } }
	}

	public class IdeOutputGroups : OutputGroups
	{
		private readonly OutputGroup[] groups;

		public IdeOutputGroups(params OutputGroup[] groups)
		{
			this.groups = groups;
		}

		public IEnumerator GetEnumerator()
		{
			return groups.GetEnumerator();
		}
	}

	public class IdeOutputGroup : OutputGroup
	{
		private readonly string url;

		public IdeOutputGroup(string canonicalName, string url)
		{
			CanonicalName = canonicalName;
			this.url = url;
		}

		public string CanonicalName { get; private set; }
		public object FileURLs { get { return new object[] { url }; } }
	}

	/// <summary>Name/value properties; Item throws for an unknown name, as Visual Studio's do.</summary>
	public class IdeProperties : Properties
	{
		private readonly List<IdeProperty> list = new List<IdeProperty>();

		public void Set(string name, object value)
		{
			foreach (IdeProperty property in list)
				if (property.Name == name)
				{
					property.Value = value;
					return;
				}
			list.Add(new IdeProperty(name, value));
		}

		public Property Item(object index)
		{
			if (index is int && (int) index >= 1 && (int) index <= list.Count) return list[(int) index - 1];
			foreach (IdeProperty property in list)
				if (property.Name == index as string) return property;
			throw new ArgumentException("No property " + index);
		}

		public IEnumerator GetEnumerator()
		{
			return list.GetEnumerator();
		}
	}

	public class IdeProperty : Property
	{
		public IdeProperty(string name, object value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; private set; }
		public object Value { get; set; }
	}

	/// <summary>Every project builds in the active configuration; the IDE's builder builds them.</summary>
	public class IdeSolutionBuild : SolutionBuild, SolutionConfiguration, SolutionContexts, SolutionContext
	{
		private readonly Ide ide;

		public IdeSolutionBuild(Ide ide)
		{
			this.ide = ide;
		}

		public vsBuildState BuildState { get { return ide.Builder.State; } }
		public int LastBuildInfo { get { return ide.Builder.FailedProjects; } }
		public SolutionConfiguration ActiveConfiguration { get { return this; } }
		public string Name { get { return "Debug"; } }
		public SolutionContexts SolutionContexts { get { return this; } }
		public bool ShouldBuild { get { return true; } }

		/// <summary>
		/// Every index gives this same object here, while Visual Studio has one solution context
		/// per project.
		/// </summary>
		public SolutionContext Item(object index)
		{
			return this;
		}

		/// <summary>
		/// WaitForBuildToFinish is ignored in this stub, while in Visual Studio false makes the
		/// call return before the build ends.
		/// </summary>
		public void Build(bool WaitForBuildToFinish = false)
		{
			ide.Builder.Build(ide.Builder.AllProjects());
		}

		public IEnumerator GetEnumerator()
		{
			return new object[] { this }.GetEnumerator();
		}
	}

	/// <summary>The items of a project or of a folder: folders first made from the files' paths.</summary>
	public class IdeProjectItems : ProjectItems
	{
		private readonly IdeProject project;
		private readonly IdeProjectItem parent;
		private readonly List<IdeProjectItem> items = new List<IdeProjectItem>();

		public IdeProjectItems(IdeProject project, IdeProjectItem parent)
		{
			this.project = project;
			this.parent = parent;
		}

		public IList<IdeProjectItem> List { get { return items; } }

		internal void AddFile(string relativePath)
		{
			int slash = relativePath.IndexOf(Path.DirectorySeparatorChar);
			if (slash < 0)
			{
				items.Add(new IdeProjectItem(project, Path.Combine(directory, relativePath), false));
				return;
			}
			string folder = relativePath.Substring(0, slash);
			IdeProjectItem folderItem = items.Find(delegate(IdeProjectItem item) { return item.IsFolder && item.Name == folder; });
			if (folderItem == null)
			{
				folderItem = new IdeProjectItem(project, Path.Combine(directory, folder), true);
				items.Add(folderItem);
			}
			folderItem.IdeProjectItems.AddFile(relativePath.Substring(slash + 1));
		}

		private string directory
		{
			get { return parent != null ? parent.Path : Path.GetDirectoryName(project.FullName); }
		}

		public IEnumerator GetEnumerator()
		{
			return items.GetEnumerator();
		}
	}

	public class IdeProjectItem : ProjectItem
	{
		private readonly IdeProject project;
		private readonly string path;
		private readonly bool folder;
		private readonly IdeProjectItems items;
		private IdeFileCodeModel fileCodeModel;

		public IdeProjectItem(IdeProject project, string path, bool folder)
		{
			this.project = project;
			this.path = path;
			this.folder = folder;
			items = new IdeProjectItems(project, this);
		}

		public string Path { get { return path; } }
		public bool IsFolder { get { return folder; } }
		public IdeProjectItems IdeProjectItems { get { return items; } }
		public string Name { get { return System.IO.Path.GetFileName(path); } }
		public string Kind { get { return folder ? Constants.vsProjectItemKindPhysicalFolder : Constants.vsProjectItemKindPhysicalFile; } }
		public object Object { get { return this; } }
		public Project ContainingProject { get { return project; } }
		public Project SubProject { get { return null; } }
		public ProjectItems ProjectItems { get { return items; } }

		/// <summary>The open document of this file, or null.</summary>
		public Document Document { get { return project.Ide.IdeDocuments.Find(path); } }

		/// <summary>C# files have a code model (parsed from the file's text, or the open document's).</summary>
		public FileCodeModel FileCodeModel
		{
			get
			{
				if (folder || !path.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)) return null;
				return fileCodeModel ?? (fileCodeModel = new IdeFileCodeModel(this));
			}
		}

		public string get_FileNames(short index)
		{
			return folder ? path + System.IO.Path.DirectorySeparatorChar : path;
		}

		/// <summary>
		/// ViewKind is ignored in this stub, and the file always opens as the text view, while
		/// Visual Studio opens it in the view asked for.
		/// </summary>
		public Window Open(string ViewKind = Constants.vsViewKindPrimary)
		{
			if (folder) throw new InvalidOperationException("A folder can't be opened");
			return project.Ide.IdeDocuments.Open(path, this).Window;
		}
	}
}
