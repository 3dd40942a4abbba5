using System;
using System.Diagnostics;
using System.Collections;
using EnvDTE;

namespace TortaTec.EnvDte
{
	class PropertyUtils {
		private PropertyUtils() {
		}

		/// <summary>
		/// Gets the string value of the property or null if the property couldn't be accessed or is not
		/// a string.
		/// </summary>
		public static string GetPropertyString(Properties properties, string name) {
			Property property = GetProperty(properties, name);
			if (property == null)
				return null;
			return property.Value as string;
		}

		/// <summary>
		/// Gets the property by name from a Properties object. 
		/// Returns null if the property is not found.
		/// </summary>
		public static Property GetProperty(Properties properties, string name) {
			try {
				return properties.Item(name);
			} catch (Exception) {
				return null;
			}
		}

		/// <summary>
		/// Writes all property values for debugging purposes.
		/// </summary>
		public static void DumpProperties(Properties properties) {
			foreach (Property property in properties) {
				Debug.WriteLine(property.Name + " = " + property.Value);
			}
		}
		
		/// <summary>
		/// Builds a hashtable of property values given a <code>Properties</code> object.
		/// </summary>
		public static IDictionary SaveProperties(Properties properties) {
			IDictionary dictionary = new Hashtable();
			foreach (Property property in properties) {
				dictionary[property.Name] = property.Value;
			}
			return dictionary;
		}

		/// <summary>
		/// Restores a set of properties to a Properties object.
		/// </summary>
		public static void LoadProperties(Properties properties, IDictionary dictionary) {
			foreach (object key in dictionary.Keys) {
				properties.Item(key).Value = dictionary[key];
			}
		}
	}
}
