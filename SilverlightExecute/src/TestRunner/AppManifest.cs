/*
 * Builds an XML deployment manifest in memory. The constructor creates a root Deployment element
 * in the deployment namespace, carrying entry-point and runtime-version attributes and an empty
 * Deployment.Parts child. Each AddAssemblyPart call appends one AssemblyPart element under that
 * child, and DeploymentDocument exposes the finished document for saving.
 */
using System;
using System.Xml;

namespace SilverlightExecute.TestRunner
{
  public class AppManifest
  {
    private XmlDocument deploymentDocument;
    /// <summary>
    /// Kept as a field so that AddAssemblyPart can append parts directly, without searching the
    /// document tree.
    /// </summary>
    private XmlElement deploymentPartsElement;

    public AppManifest(
      string entryPointAssembly,
      string entryPointType,
      Version runtimeVersion)
    {
      deploymentDocument = new XmlDocument();
      XmlElement deploymentElement = deploymentDocument.CreateElement(
        "Deployment",
        "http://schemas.microsoft.com/client/2007/deployment");
      deploymentElement.SetAttribute("EntryPointAssembly", entryPointAssembly);
      deploymentElement.SetAttribute("EntryPointType", entryPointType);
      deploymentElement.SetAttribute("RuntimeVersion", runtimeVersion.ToString());

      deploymentDocument.AppendChild(deploymentElement);

      deploymentPartsElement = deploymentDocument.CreateElement(
        "Deployment.Parts",
        "http://schemas.microsoft.com/client/2007/deployment");

      deploymentElement.AppendChild(deploymentPartsElement);
    }

    public XmlDocument DeploymentDocument
    {
      get { return deploymentDocument; }
    }

    public void AddAssemblyPart(string name, string source)
    {
      XmlElement assemblyPartElement = deploymentDocument.CreateElement(
        "AssemblyPart",
        "http://schemas.microsoft.com/client/2007/deployment");

      // Name is set in the XAML namespace, so it is written with a namespace prefix, while Source
      // stays unqualified.
      assemblyPartElement.SetAttribute("Name", "http://schemas.microsoft.com/winfx/2006/xaml", name);
      assemblyPartElement.SetAttribute("Source", source);

      deploymentPartsElement.AppendChild(assemblyPartElement);
    }
  }
}
