/*
 * Loads named images from an 'icons' configuration element and applies them to command-bar buttons
 * and window tabs. Create only keeps the element; images are built when the site is set, since a
 * file name may need the DTE from the site's services. Each 'icon' takes its image from a file or
 * from a static property of a named type and is stored as an IconComponent under its name. The
 * SetButtonPicture and SetTabPicture overloads look images up by that name and prepare them
 * according to the host version.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Xml;
using stdole;
using TortaTec.ManagedAddIns.CommandBars;
using System.Drawing;
using Font = System.Drawing.Font;
using Extensibility;
using EnvDTE;
using System.IO;
using System.Reflection;

namespace TortaTec.ManagedAddIns.Services {
	public class IconsService : Component, IConfigurationSectionHandler {
		private DTE dte;
		/// <summary>
		/// Set by Create, which must run before Site is set.
		/// </summary>
		private XmlElement iconsElement;
		#region IConfigurationSectionHandler Members
		public object Create(
			object parent,
			object configContext,
			System.Xml.XmlNode section) {
			iconsElement = (XmlElement) section.SelectSingleNode("icons");
			if (iconsElement == null) throw new ApplicationException("Couldn't find 'icons' element in IconsService");
			return this;
		}
		#endregion
	
		public override ISite Site {
			get {
				return base.Site;
			}
			set {
				base.Site = value;

				if (value != null) {
					dte = (DTE) GetService(typeof(DTE));

					initIcons(iconsElement);
				}
			}
		}

		private void initIcons(XmlElement iconsElement) {
			foreach (XmlElement iconElement in iconsElement.SelectNodes("icon")) {
				// Each icon has its own try block; a failing icon is written to Debug and skipped,
				// so a later lookup of its name throws.
				try {
					XmlAttribute fileAttr = iconElement.Attributes["file"];
					XmlAttribute typeAttr = iconElement.Attributes["type"];
					XmlAttribute propAttr = iconElement.Attributes["property"];

					XmlAttribute nameAttr = iconElement.Attributes["name"];

					if (nameAttr == null) throw new ApplicationException("No 'name' defined for attribute");
					
					Image image;
					if (fileAttr != null) {
						// Files are resolved relative to the directory of the document the element
						// came from, or the process's current directory when there is no base URI.
						string baseDir = iconsElement.BaseURI;
						string directory;
						if (baseDir == null || baseDir.Length == 0) {
							Trace.WriteLine("Using current directory for base icon dir.");
							directory = Directory.GetCurrentDirectory();
						} else directory = Path.GetDirectoryName(new Uri(baseDir).LocalPath);

						string fileName = fileAttr.Value;

						// The host executable's absolute path replaces this token, and
						// Path.Combine then returns that path unchanged.
						if (fileName == "$(DTE.FileName)") fileName = dte.FileName;
						
						fileName = Path.Combine(directory, fileName);

						fileName = Path.GetFullPath(fileName);

						if (!File.Exists(fileName)) throw new ApplicationException("Couldn't find icon '" + nameAttr.Value + "' at " + fileName);
						
						image = IconUtilities.GetImage(fileName);
					} else if (typeAttr != null) {
						Type type = Type.GetType(typeAttr.Value, true);
						if (propAttr != null) {
							// Public or non-public static properties are accepted; a missing
							// property leaves pi null and fails inside the try block.
							PropertyInfo pi = type.GetProperty(propAttr.Value, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
							object ob = pi.GetValue(null, null);
							if (!(ob is Image)) throw new ApplicationException("Icon property '" + pi + "' is not an Image");
							image = (Image) ob;
						} else throw new ApplicationException("No 'property' attribute defined for icon '" + nameAttr.Value + "'");
					} else throw new ApplicationException("No 'file' or 'type' attribute defined for icon '" + nameAttr.Value + "'");
					
					IconComponent iconComponent = new IconComponent(image);
					// A duplicate name makes Container.Add throw, so the first icon with that name
					// is kept.
					_iconsContainer.Add(iconComponent, nameAttr.Value);

				} catch (Exception e) {
					Debug.WriteLine(e);
				}
			}
		}
		
		public void SetButtonPicture(ICommandBarButton button, string name) {
			IconComponent iconComp = (IconComponent) _iconsContainer.Components[name];
			// Throws when the name was never loaded, including icons that failed in initIcons.
			if (iconComp == null) throw new ApplicationException("Couldn't find icon with name '" + name + "' in .config file");
			Image image = iconComp.Image;
			SetButtonPicture(button, image);
		}

		public void SetButtonPicture(ICommandBarButton button, Image image) {
			// Hosts at version 10.0 or later get a single prepared picture; earlier hosts get the
			// image prepared with the color (236, 233, 216) plus a mask built from it.
			if (new Version(dte.Version) >= new Version(10, 0)) {
				Image newImage = prepareImage(image);

				button.Picture = newImage;
			} else { 
				Image localColorImg = IconUtilities.PrepareImage(image, Color.FromArgb(236, 233, 216));

				Image mask = IconUtilities.PrepareMask(localColorImg);

				button.Picture = localColorImg;
				button.Mask = mask;
			}
		}

		private static Image prepareImage(Image image) {
			// Runtimes at or above version 4.0.30128 use the overload without a color; older ones
			// use magenta.
			if (Environment.Version >= new Version("4.0.30128"))
				return IconUtilities.PrepareImage(image);
			else
				return IconUtilities.PrepareImage(image, Color.Magenta);
		}

		//Supposedly you can set tab pictures via mime type, file name or URL, but oddly it didn't work
		//At runtime you can check the window.TabPicture to make sure that worked.
		public void SetTabPicture(Window window, string name) {
			IconComponent iconComp = (IconComponent) _iconsContainer.Components[name];
			if (iconComp == null) throw new ApplicationException("Couldn't find icon with name '" + name + "' in .config file");
			Image image = iconComp.Image;
			SetTabPicture(window, image);
		}
	
		public void SetTabPicture(Window window, Image image) {
			//Just to be sure it's ready to go.
			image = IconUtilities.PrepareImage(image, Color.FromArgb(0, 254, 0));
					
			IPictureDisp pictureDisp = IconUtilities.CreatePictureDisp(image);
			
			//The entire document window frame gets the picture, but the tab color
			//or toolwindow icon can't be set that way.
			window.SetTabPicture(pictureDisp);
		}

		/// <summary>
		/// Created at declaration, so it exists before Create and the Site setter run.
		/// </summary>
		private Container _iconsContainer = new Container();
		
		
		
		private class IconComponent : Component {
			private Image _image;
			public IconComponent(Image image) {
				_image = image;
			}
			
			public Image Image {
				get {return _image;}
			}
		}
	}
}
