// Stand-in for Visual Studio's IDE (devenv.exe): an add-in found through an .AddIn file, and its loading.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using EnvDTE;
using Extensibility;

namespace DevEnv
{
	/// <summary>An add-in as Visual Studio registers it from an .AddIn file.</summary>
	public class IdeAddIn : AddIn
	{
		private readonly string addInFile;
		private readonly string assemblyPath;
		private readonly string fullClassName;
		private readonly int loadBehavior;
		private readonly List<string> optionsPages = new List<string>();
		private object instance;

		private IdeAddIn(string addInFile, string assemblyPath, string fullClassName, int loadBehavior)
		{
			this.addInFile = addInFile;
			this.assemblyPath = assemblyPath;
			this.fullClassName = fullClassName;
			this.loadBehavior = loadBehavior;
		}

		/// <summary>Reads an .AddIn file (Extensibility/Addin and ToolsOptionsPage entries).</summary>
		public static IdeAddIn Load(string addInFile)
		{
			addInFile = Path.GetFullPath(addInFile);
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(addInFile);
			XmlNode addin = doc.SelectSingleNode("/*[local-name()='Extensibility']/*[local-name()='Addin']");
			if (addin == null) throw new ApplicationException(addInFile + " has no Extensibility/Addin element");
			string assembly = text(addin, "Assembly", addInFile);
			string className = text(addin, "FullClassName", addInFile);
			XmlNode loadBehaviorNode = addin.SelectSingleNode("*[local-name()='LoadBehavior']");
			int loadBehavior = loadBehaviorNode == null ? 0 : int.Parse(loadBehaviorNode.InnerText.Trim());
			string directory = Path.GetDirectoryName(addInFile);
			IdeAddIn addIn = new IdeAddIn(addInFile, Path.GetFullPath(Path.Combine(directory, assembly)), className, loadBehavior);
			foreach (XmlNode page in doc.SelectNodes("//*[local-name()='ToolsOptionsPage']//*[local-name()='SubCategory']"))
			{
				XmlNode category = page.ParentNode;
				addIn.optionsPages.Add(category.Attributes["Name"].Value + "/" + page.Attributes["Name"].Value + ": " + text(page, "FullClassName", addInFile));
			}
			return addIn;
		}

		private static string text(XmlNode parent, string name, string file)
		{
			XmlNode node = parent.SelectSingleNode("*[local-name()='" + name + "']");
			if (node == null) throw new ApplicationException(file + ": missing " + name);
			return node.InnerText.Trim();
		}

		/// <summary>For an add-in registered by an .AddIn file, Visual Studio's ProgID is the class name.</summary>
		public string ProgID { get { return fullClassName; } }
		public string AddInFile { get { return addInFile; } }
		public string AssemblyPath { get { return assemblyPath; } }
		public int LoadBehavior { get { return loadBehavior; } }
		public IList<string> OptionsPages { get { return optionsPages; } }
		public object Object { get { return instance; } }

		/// <summary>Creates the add-in's class and calls OnConnection.</summary>
		public void Connect(Ide ide, ext_ConnectMode mode)
		{
			// By name (with the file as its code base): the add-in's own "Type, Assembly" names then find this same copy.
			instance = Assembly.Load(AssemblyName.GetAssemblyName(assemblyPath)).CreateInstance(fullClassName, false);
			if (instance == null) throw new ApplicationException("Couldn't find class " + fullClassName + " in " + assemblyPath);
			Array custom = new object[0];
			((IDTExtensibility2) instance).OnConnection(ide, mode, this, ref custom);
		}

		public void AddInsUpdate()
		{
			Array custom = new object[0];
			((IDTExtensibility2) instance).OnAddInsUpdate(ref custom);
		}

		public void StartupComplete()
		{
			Array custom = new object[0];
			((IDTExtensibility2) instance).OnStartupComplete(ref custom);
		}

		public void Disconnect()
		{
			Array custom = new object[0];
			((IDTExtensibility2) instance).OnBeginShutdown(ref custom);
			((IDTExtensibility2) instance).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
		}
	}
}
