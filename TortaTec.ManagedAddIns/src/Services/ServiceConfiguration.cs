/*
 * Builds the add-in's services from configuration XML and holds them in a
 * ResolvingServiceContainer. Each service element names a service type and either a configuration
 * section or a class. If the instance obtained is an IConfigurationSectionHandler, it is given the
 * element itself, and the result is registered under the type. Services stay unresolved until
 * requested, or until ResolveServices requests all of them, which also sites component services.
 * For its whole lifetime the object handles AssemblyResolve, searching the folders of the
 * configuration files that declared services; Dispose unhooks that handler and disposes the
 * container.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections;
using System.Collections.Specialized;
using System.Configuration;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TortaTec.ManagedAddIns.Services
{
	public class ServiceConfiguration:IDisposable,IServiceProvider
	{
		private ResolvingServiceContainer _serviceContainer;
		/// <summary>
		/// Folders of configuration files seen so far; each value repeats its key, and only the
		/// values are read.
		/// </summary>
		private StringDictionary _directories = new StringDictionary();
		/// <summary>
		/// Service types registered since the last ResolveServices call.
		/// </summary>
		private IList _unresolvedServices;

		// creates an object from an extended IConfigurationSectionHandler
		public ServiceConfiguration(XmlElement section) : this()
		{
			addServices(section);
		}

		public ServiceConfiguration() : base()
		{
			AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
			_serviceContainer = new ResolvingServiceContainer();
			_unresolvedServices = new ArrayList();
		}

		public void Dispose()
		{
			_serviceContainer.Dispose();
			AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
		}

		public object GetService(Type service)
		{
			return ((IServiceProvider)_serviceContainer).GetService(service);
		}

		public void Configure(XmlElement section)
		{
			addServices(section);
		}

		/// <summary>
		/// Records the type so that ResolveServices will request it later.
		/// </summary>
		public void AddService(Type serviceType, object serviceInstance)
		{
			_unresolvedServices.Add(serviceType);
			_serviceContainer.AddService(serviceType,serviceInstance);
		}

		public void ResolveServices()
		{
			// Iterates over a copy so the list can change while services are being created without
			// breaking the loop; a service that fails is logged and the rest still resolve.
			IList tmp = new ArrayList(_unresolvedServices);
			foreach (Type type in tmp)
			{
				try
				{
					GetService(type);
				}
				catch (Exception error)
				{
					Debug.WriteLine(error,"Resolving service "+type);
				}
			}
			_unresolvedServices.Clear();
		}

		/// <summary>
		/// Only direct service children are read. i counts them from 1 for the log, and an element
		/// that fails is logged and skipped so the others still load.
		/// </summary>
		private void addServices(XmlElement services)
		{
			int i=0;
			XmlNodeList serviceElements = services.SelectNodes("service");
			foreach (XmlElement service in serviceElements)
			{
				i++;
				try
				{
					addService(service);
				}
				catch( Exception error)
				{
					Debug.WriteLine(error,"on service #"+i);
				}
			}
		}

		private void addService(XmlElement serviceElement)
		{
			// Recording the folder first lets the type lookups below find assemblies stored beside
			// the configuration file.
			addAssemblyResolveDirectory(serviceElement);
			
			XmlAttribute typeAttribute = serviceElement.Attributes["type"];

			if (typeAttribute == null)
				throw new ApplicationException("No type defined in service ");
	
			Type serviceType;
			try
			{
				serviceType = Type.GetType(typeAttribute.Value, true);
			}
			catch (Exception error)
			{
				throw new ApplicationException("Couldn't find type "+typeAttribute.Value+ " in service "+typeAttribute.Value, error);
			}

			object serviceInstance;
			XmlAttribute sectionAttribute = serviceElement.Attributes["section"];
			XmlAttribute classAttribute = serviceElement.Attributes["class"];

			// A section attribute takes precedence over a class attribute; GetConfig returns
			// whatever that section's own handler built, and a missing section is an error.
			if (sectionAttribute != null)
			{
				serviceInstance = ConfigurationSettings.GetConfig(sectionAttribute.Value);

				if (serviceInstance == null)
					throw new ApplicationException("Couldn't find config section " + sectionAttribute.Value);
			}
			else if (classAttribute != null)
			{
				// Without throwOnError, GetType returns null for an unknown class, which the check
				// below reports; the class also needs a public parameterless constructor.
				Type serviceClass = Type.GetType( classAttribute.Value);

				if (serviceClass == null)
					throw new ApplicationException("Couldn't find service class " + classAttribute.Value);

				serviceInstance = Activator.CreateInstance(serviceClass);
			}
			else
				throw new ApplicationException("No class or section defined for service");

			// The handler receives the service element as its section, with no parent or context,
			// and its return value replaces the instance; OutputWindowService, for example,
			// returns itself after reading its pane name.
			if (serviceInstance is IConfigurationSectionHandler)
			{
				IConfigurationSectionHandler handler = (IConfigurationSectionHandler)serviceInstance;
				serviceInstance = handler.Create(null,null,serviceElement);
			}

			AddService(serviceType,serviceInstance);
		}

		private void addAssemblyResolveDirectory(XmlElement serviceElement)
		{
			String baseUri = serviceElement.BaseURI;
			// An element from XML that has no base location, such as XML parsed from a string,
			// adds no folder.
			if (baseUri == null || baseUri.Length == 0) return;
			
			string directory = Path.GetDirectoryName(new Uri(baseUri).LocalPath);
			// StringDictionary keys are case-insensitive, so each folder is stored once even when
			// its spelling differs in case.
			if (_directories[directory] == null) 
				_directories.Add(directory,directory);
		}

		
		private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{                                                                            
			// Only the simple name before the first comma is compared; for example, a request for
			// "Foo, Version=..., Culture=neutral" is matched as "Foo".
			string name = args.Name.Split(',')[0];

			// HACK FOR .NET 1.0 BUG!!!!!
			if (name == "CustomMarshalers" && RuntimeEnvironment.GetSystemVersion().StartsWith("v1.0."))
			{
				Assembly assembly = Assembly.LoadWithPartialName("CustomMarshalers");
				Debug.WriteLine("Resolving assembly '" + args.Name + "' to '" + assembly.FullName + "' at '" + assembly.CodeBase + "'");
				return assembly;
			}

			// stdole is looked for in the shared public assemblies folder and returned only when
			// its full name matches the request exactly.
			if (name == "stdole") 
			{
				string commonProgramFilesFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
				string fileName = Path.Combine(commonProgramFilesFolder,@"Microsoft Shared\MSEnv\PublicAssemblies\stdole.dll");
				if (File.Exists(fileName))
				{
					Assembly assembly = Assembly.LoadFrom(fileName);
					if (assembly.FullName == args.Name) 
					{
						Debug.WriteLine("Resolving assembly '" + args.Name + "' to '" + assembly.FullName + "' at '" + fileName + "'");
						return assembly;
					}
				}
			}
			// Folders are tried in the dictionary's order and the first acceptable name.dll wins;
			// returning null tells the runtime this handler did not find the assembly.
			foreach (string directory in _directories.Values)
			{
				string fileName = Path.Combine(directory, name + ".dll");
				if (File.Exists(fileName))
				{
					Assembly assembly = Assembly.LoadFrom(fileName);
					// in case assembly is requested by strong name
					if (args.Name.IndexOf(',') == -1 || assembly.FullName == args.Name)
					{
						Debug.WriteLine("Resolving assembly '" + args.Name + "' to '" + assembly.FullName + "' at '" + fileName + "'");
						return assembly;
					}
				}
			}
			return null;
		}
	}
}
