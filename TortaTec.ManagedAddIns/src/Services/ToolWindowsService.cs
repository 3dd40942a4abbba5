/*
 * Creates and reuses IDE tool windows described in configuration. Create reads the 'toolWindows'
 * element into a ToolWindowsSection and returns the service itself. Assigning Site pulls the DTE,
 * add-in and icons service from the container. GetWindow needs both steps: it finds the named
 * entry, derives a fixed GUID from the name, and returns the window with that GUID or creates one.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Xml;
using System.Xml.Serialization;
using EnvDTE;

using Window = EnvDTE.Window;
using Windows = EnvDTE.Windows;
using System.Security.Cryptography;
using TortaTec.ManagedAddIns;

namespace TortaTec.ManagedAddIns.Services
{
	/// <summary>
	/// This service manages the lifetime of various UI controls in the IDE.
	/// </summary>
	public class ToolWindowsService : Component, IConfigurationSectionHandler
	{
		/// <summary>
		/// Used as the ProgID for every tool window this service creates.
		/// </summary>
		private const string SHIM_PROG_ID = "ManagedAddIns.VSUserControlHostCtl.2";

		private ToolWindowsSection _toolWindowsSection;
		private DTE _dte;
		private AddIn _addIn;
		private IconsService _iconsService;

		public object Create(object parent, object configContext, XmlNode section)
		{
			// use deserialiation to pull in the config data
			XmlElement toolWindows = (XmlElement) section.SelectSingleNode("toolWindows");
			if (toolWindows == null) throw new System.ApplicationException("Couldn't find 'toolWindows' element in ToolWindowsService");
			XmlSerializer serializer = new XmlSerializer(typeof(ToolWindowsSection));
			XmlReader r = new XmlNodeReader(toolWindows);
			_toolWindowsSection = (ToolWindowsSection) serializer.Deserialize(r);
			return this;
		}

		override public System.ComponentModel.ISite Site 
		{
			get
			{
				return base.Site;
			}
			set
			{
				base.Site = value;
				// These fields stay null until a non-null site is assigned.
				if (value != null)
				{
					_dte = (DTE) GetService(typeof(DTE));
					_addIn = (AddIn) GetService(typeof(AddIn));
					_iconsService = (IconsService) GetService(typeof(IconsService));
				}
			}
		}

		private ToolWindowsSection.ToolWindow findToolWindowSectionByName(string name)
		{
			if (name == null) throw new NullReferenceException("name");
			// Matching is exact and case-sensitive, and the first of any duplicate names wins.
			// Before Create has loaded a section, the result is null.
			if (_toolWindowsSection != null && _toolWindowsSection.toolWindows != null)
			{
				foreach (ToolWindowsSection.ToolWindow w in _toolWindowsSection.toolWindows)
				{
					if (w.name == name) return w;
				}
			}
			return null;
		}

		public Window GetWindow(string name)
		{
			ToolWindowsSection.ToolWindow sw = findToolWindowSectionByName(name);
			if (sw == null) throw new System.ApplicationException("Couldn't find tool window '" + name + "'");
			string Guid = createGuidPosition(name);
			Window w;
			Windows WindowsCollection = ((_DTE) _dte).Windows;
			// The catch treats any failure, including the explicit null-result exception, as a
			// missing window, so every lookup error leads to a new window.
			try
			{
				w = WindowsCollection.Item(Guid);
				if (w == null) throw new ApplicationException("Window not found"); else return w;
			}
			catch
			{
				// just recreate it after the exception
				object o = null;
				w = WindowsCollection.CreateToolWindow(_addIn, //AddInInst
					SHIM_PROG_ID, // ProgID
					sw.caption, // Caption
					Guid, // Tag
					ref o); // ControlObj

				// set the window icon if it was provided
				if (sw.icon != null) _iconsService.SetTabPicture(w, sw.icon);
			}
			return w;
		}

		static private string createGuidPosition(string name)
		{
			// Encoding.ASCII turns non-ASCII characters into '?', so names that differ only in
			// those characters give the same GUID.
			byte[] b1 = System.Text.Encoding.ASCII.GetBytes(name);
			MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
			byte[] hash = md5.ComputeHash(b1); 
			// MD5 yields 16 bytes, the exact length the Guid constructor needs. Equal names always
			// give equal GUIDs, which lets GetWindow find an earlier window.
			Guid g = new Guid(hash);
			return g.ToString("B");
		}
	}
}
