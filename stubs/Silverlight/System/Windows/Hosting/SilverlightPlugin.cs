// Stand-in for the Silverlight browser plug-in (npctrl.dll, the page's <object type="application/x-silverlight-2">):
// loads the .xap named by the object's "source", starts its entry point application, and answers the page's
// script calls plugin.Content.<scriptKey>.<method>(args) on the objects registered with HtmlPage.RegisterScriptableObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Xml;

namespace System.Windows.Hosting
{
	public class SilverlightPlugin
	{
		private const string deploymentNamespace = "http://schemas.microsoft.com/client/2007/deployment";
		private const string xamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";

		private readonly Dictionary<string, Assembly> parts = new Dictionary<string, Assembly>();

		/// <summary>
		/// Loads every AssemblyPart that AppManifest.xaml lists, creates EntryPointType from EntryPointAssembly, raises
		/// its Startup and then Loaded on its RootVisual, as the plug-in does once the package is downloaded.
		/// </summary>
		public SilverlightPlugin(string xapFile)
		{
			AppDomain.CurrentDomain.AssemblyResolve += resolve;
			using (ZipArchive xap = ZipFile.OpenRead(xapFile)) {
				XmlDocument manifest = new XmlDocument();
				using (Stream stream = xap.GetEntry("AppManifest.xaml").Open()) {
					manifest.Load(stream);
				}
				XmlElement deployment = manifest.DocumentElement;
				if (deployment.LocalName != "Deployment" || deployment.NamespaceURI != deploymentNamespace) {
					throw new InvalidOperationException("AppManifest.xaml has no Deployment element.");
				}
				foreach (XmlElement part in deployment.GetElementsByTagName("AssemblyPart", deploymentNamespace)) {
					using (Stream stream = xap.GetEntry(part.GetAttribute("Source")).Open()) {
						MemoryStream bytes = new MemoryStream();
						stream.CopyTo(bytes);
						parts[part.GetAttribute("Name", xamlNamespace)] = Assembly.Load(bytes.ToArray());
					}
				}
				Assembly entryAssembly = parts[deployment.GetAttribute("EntryPointAssembly")];
				Application application = (Application)Activator.CreateInstance(entryAssembly.GetType(deployment.GetAttribute("EntryPointType"), true));
				application.OnStartup();
				UserControl rootVisual = application.RootVisual as UserControl;
				if (rootVisual != null) rootVisual.OnLoaded();
			}
		}

		private Assembly resolve(object sender, ResolveEventArgs args)
		{
			foreach (Assembly assembly in parts.Values) {
				if (assembly.FullName == args.Name || assembly.GetName().Name == args.Name) return assembly;
			}
			return null;
		}

		/// <summary>
		/// The page script's plugin.Content.&lt;scriptKey&gt;.&lt;methodName&gt;(args): only [ScriptableMember] methods are
		/// reachable; an exception the method throws reaches the script as it is.
		/// </summary>
		public object Invoke(string scriptKey, string methodName, params object[] args)
		{
			object instance;
			if (!HtmlPage.ScriptableObjects.TryGetValue(scriptKey, out instance)) {
				throw new InvalidOperationException("No scriptable object '" + scriptKey + "' is registered.");
			}
			foreach (MethodInfo method in instance.GetType().GetMethods()) {
				if (method.Name == methodName && method.GetParameters().Length == args.Length
					&& method.IsDefined(typeof(ScriptableMemberAttribute), true)) {
					try {
						return method.Invoke(instance, args);
					} catch (TargetInvocationException ex) {
						throw ex.InnerException;
					}
				}
			}
			throw new MissingMethodException(instance.GetType().FullName, methodName);
		}
	}
}
