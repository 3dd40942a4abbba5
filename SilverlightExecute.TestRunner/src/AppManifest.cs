/*
 * Builds the AppManifest.xaml deployment document for an application package. The constructor
 * fixes the Deployment root with its entry point and runtime version. Each AddAssemblyPart call
 * then appends one part under Deployment.Parts, and XapFile saves the finished document once every
 * part is in.
 */
using System;
using System.Xml;

namespace SilverlightExecute.TestRunner
{
	public class AppManifest
	{
		private XmlDocument deploymentDocument;
		/// <summary>
		/// Kept after construction so that later AddAssemblyPart calls can append to it; parts
		/// appear in the order they were added.
		/// </summary>
		private XmlElement deploymentPartsElement;

		public AppManifest(string entryPointAssembly, string entryPointType, Version runtimeVersion)
		{
			deploymentDocument = new XmlDocument();
			XmlElement deploymentElement = deploymentDocument.CreateElement("Deployment", "http://schemas.microsoft.com/client/2007/deployment");
			deploymentElement.SetAttribute("EntryPointAssembly", entryPointAssembly);
			deploymentElement.SetAttribute("EntryPointType", entryPointType);
			deploymentElement.SetAttribute("RuntimeVersion", runtimeVersion.ToString());
			deploymentDocument.AppendChild(deploymentElement);

			deploymentPartsElement = deploymentDocument.CreateElement("Deployment.Parts", "http://schemas.microsoft.com/client/2007/deployment");
			deploymentElement.AppendChild(deploymentPartsElement);
		}

		public XmlDocument DeploymentDocument
		{
			get
			{
				return deploymentDocument;
			}
		}

		public void AddAssemblyPart(string name, string source)
		{
			XmlElement assemblyPartElement = deploymentDocument.CreateElement("AssemblyPart", "http://schemas.microsoft.com/client/2007/deployment");
			// Name is namespace-qualified with the XAML namespace, while Source stays unqualified;
			// for "Foo.dll", XapFile passes Name "Foo" and Source "Foo.dll".
			assemblyPartElement.SetAttribute("Name", "http://schemas.microsoft.com/winfx/2006/xaml", name);
			assemblyPartElement.SetAttribute("Source", source);
			deploymentPartsElement.AppendChild(assemblyPartElement);
		}
	}
}
