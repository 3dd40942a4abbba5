/*
 * Creates test runners from a configuration section and keeps one instance per name. The
 * configuration system calls Create, which records the config file's directory and the testRunners
 * element. GetTestRunner then finds a testRunner element by name and loads the type from its
 * assemblyFile relative to that directory. If the object is a section handler, it builds itself;
 * the result is cached. Runners that are components join a private container whose services come
 * first from this service's site, so Site must be set before components are added.
 */
using System;
using System.IO;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Xml;
using System.Reflection;
using System.Configuration;
using System.Runtime.InteropServices;

using VSLangProj;
using EnvDTE;

using AlneRio.TestRunner.Framework;

namespace AlneRio.Services
{
	/// <summary>
	/// Loads test runners on demand.
	/// </summary>
	public class TestRunnersService
		: Component, IConfigurationSectionHandler
	{
		/// <summary>
		/// Runner cache keyed by the requested name; runners skipped for an unsupported runtime are
		/// not cached, so they are checked again on every call.
		/// </summary>
		private IDictionary _testRunnerDictionary = new Hashtable();

		#region IConfigurationSectionHandler impl
		
		XmlElement _testRunnersSection;

		TestRunnersContainer _testRunnersContainer;

		public object Create(object parent, object configContext, XmlNode section)
		{
			string documentUri = section.BaseURI;

			//Attention: the format of the path returned by .BaseURI differs on XP and Vista
			//XP style:		C:\Program%20Files\AlneRio.NET%202.0
			//Vista style:	C:\Program Files\AlneRio.NET 2.0
			//Missing BaseURI can also occur on XP and Vista

			if (documentUri != null && documentUri.Length != 0)
			{
				//XP: convert spaces from '%20' back to ' '
				Uri fileURI = new Uri(documentUri);
				_baseDirectory = Path.GetDirectoryName(fileURI.LocalPath);
			}
			else
			{
				_baseDirectory = Directory.GetCurrentDirectory();
			}

			_testRunnersSection = (System.Xml.XmlElement)section.SelectSingleNode(
				"testRunners");

			// Returning itself makes this instance the object the configuration system hands back
			// for the section.
			return this;
		}
		
		#endregion

		// Wires up a container for a GUI events.
		public override ISite Site
		{
			get
			{
				return base.Site;
			}
			set
			{
				base.Site = value;
				if (value != null)
					_testRunnersContainer = new TestRunnersContainer(this);
				else
				{
					//there's no interface to tell, when the site is deleted, so we iterate here
					foreach (IComponent comp in _testRunnersContainer.Components)
						_testRunnersContainer.Remove(comp);
				}
			}
		}

		public ITestRunner GetTestRunner(string name)
		{
			ITestRunner testRunner = (ITestRunner) _testRunnerDictionary[name];
			if (testRunner == null)
			{
				XmlElement testRunnerSection = findTestRunnerByName(name);
				if (testRunnerSection == null)
					throw new ApplicationException(
						"Couldn't find TestRunner with name '" + name + "'");
				XmlAttribute testRunnerNameAttribute = testRunnerSection.Attributes["name"];
				if (testRunnerNameAttribute == null)
					throw new ApplicationException("name attribute not specified in testRunner");
				// An unsupported runtime yields null instead of an exception, so callers must
				// handle null.
				if(!isSupportedRuntime(testRunnerSection))
					return null;
				XmlAttribute assemblyFileAttribute = testRunnerSection.Attributes["assemblyFile"];
				if (assemblyFileAttribute == null)
					throw new ApplicationException(
						"assemblyFile attribute not specified in testRunner with name '" + name + "'");
				XmlAttribute typeNameAttribute = testRunnerSection.Attributes["typeName"];
				if (typeNameAttribute == null)
					throw new ApplicationException(
						"typeName attribute not specified in testRunner with name '" + name + "'");
				
				object instance = Activator.CreateInstanceFrom(
					toFullPath(assemblyFileAttribute.Value), typeNameAttribute.Value).Unwrap();
				
				if (instance is IConfigurationSectionHandler)
				{
					IConfigurationSectionHandler configSectionHandler = (IConfigurationSectionHandler) instance;
					// The handler receives this service as parent and its own testRunner element;
					// whatever Create returns replaces the created instance.
					instance = configSectionHandler.Create(this, null, testRunnerSection);
				}

				testRunner = instance as ITestRunner;
				if (testRunner == null)
					throw new ApplicationException("testRunner '" + testRunnerNameAttribute.Value + "' does not derive from " + typeof(ITestRunner).AssemblyQualifiedName);
				_testRunnerDictionary[name] = testRunner;
				Component component = testRunner as Component;
				if (component != null)
					_testRunnersContainer.Add(component, testRunnerNameAttribute.Value);
			}
			return testRunner;
		}

		private bool isSupportedRuntime(XmlElement testRunnerSection)
		{
			XmlAttribute versionsAttr = testRunnerSection.Attributes["supportedRuntimeVersions"];
			if (versionsAttr == null)
				return true;
			// The match against the running version is an exact string match; e.g. "vA;vB" accepts
			// a runtime reporting vB, and a missing attribute accepts all.
			string[] versions = versionsAttr.Value.Split(";".ToCharArray());
			foreach (string version in versions)
				if (version == RuntimeEnvironment.GetSystemVersion())
					return true;
			return false;
		}

		private string toFullPath(string file)
		{
			// A relative file such as runners\x.dll resolves under the config directory; a rooted
			// path is kept, since Path.Combine returns it unchanged.
			string combinedPath = Path.Combine(_baseDirectory, file);
			return Path.GetFullPath(combinedPath);
		}

		private string _baseDirectory;

		private XmlElement findTestRunnerByName(string name)
		{
			foreach (XmlNode node in _testRunnersSection.SelectNodes("testRunner"))
			{
				XmlElement element = node as XmlElement;
				if (element != null && element.HasAttribute("name") && element.GetAttribute("name") == name)
					return element;
			}
			return null;
		}

		private class TestRunnersContainer : Container
		{
			private TestRunnersService _testRunnersService;

			public TestRunnersContainer(TestRunnersService testRunnersService)
			{
				_testRunnersService = testRunnersService;
			}

			protected override object GetService(Type serviceType)
			{
				// Services from the owning service's site take precedence over the container's
				// own.
				object service = _testRunnersService.GetService(serviceType);
				if (service == null)
					service = base.GetService (serviceType);
				return service;
			}
		}
	}
}
